// Stand-in for the host program's DentalConfig.ITranslationProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public interface ITranslationProvider
    {
        string this[string key] { get; }
        bool TryTranslate(string key, ref string translation);
        string StringFormat(string key, params object[] args);
    }
}
