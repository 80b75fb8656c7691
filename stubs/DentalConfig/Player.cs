// Stand-in for the host program's DentalConfig.Player; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Player : System.IDisposable
    {
        public Player(DentalData.Scene scene) { }
        public void Enqueue(DentalBaseDotNet.Animation.Animation animation) { }
        public bool Loop { get; set; }
        public int Position { get; set; }
        public void Play() { }
        public void Pause() { }
        public void Dispose() { }
    }
}
