namespace FTPRushCore.Models
{
    /// <summary>
    /// What to do with an existing target, by how its size compares with the source.
    /// </summary>
    public class TargetExistRule
    {
        public TargetExist TargetIsSmaller { get; set; } = TargetExist.Resume;
        public TargetExist TargetIsSame { get; set; } = TargetExist.Skip;
        public TargetExist TargetIsLarger { get; set; } = TargetExist.Overwrite;
    }
}
