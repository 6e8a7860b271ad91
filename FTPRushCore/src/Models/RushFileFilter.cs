namespace FTPRushCore.Models
{
    /// <summary>
    /// Files whose names match Mask are shown in Color, an ARGB value.
    /// </summary>
    public class RushFileFilter
    {
        public string Mask { get; set; }
        public int Color { get; set; }
    }
}
