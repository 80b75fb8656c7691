namespace DentalHelperLib
{
    /// <summary>
    /// One entry of a colour-definition file: the keyword and its value as written in the file.
    /// </summary>
    public class ColorFileEntry
    {
    }
}
