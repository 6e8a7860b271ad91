namespace FTPRushCore.Models
{
    /// <summary>
    /// What to do when a transfer's target already exists. Stored as a number, and the file-exists
    /// drop-downs cast their index 0 to 4 to it, so the first five keep their order. Ask and
    /// Setting are only chosen from the menu: ask the user, or follow the file-exists rules.
    /// </summary>
    public enum TargetExist
    {
        Skip,
        Resume,
        Overwrite,
        Rename,
        UntilDateIsSame,
        Ask,
        Setting
    }
}
