// Stand-in for the host program's DentalConfig.Track; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Track
    {
        private readonly System.Collections.Generic.SortedDictionary<int, MatrixFrame> _frames = new System.Collections.Generic.SortedDictionary<int, MatrixFrame>();
        public void Insert(int time, MatrixFrame frame) { _frames[time] = frame; }
    }
}
