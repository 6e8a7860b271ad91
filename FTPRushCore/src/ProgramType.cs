namespace FTPRushCore
{
    /// <summary>
    /// The edition of the program, given to Rush.Initialize.
    /// </summary>
    public enum ProgramType
    {
        FreeMobile
    }
}
