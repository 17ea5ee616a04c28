/*
 * A span of frames that Check treats as half-open, so Start lies inside the span and End does not.
 */
namespace SydeZa {
    public class TimeRange
    {
        public float Start;	// 始端
        public float End;	// 終端
        public TimeRange(){}
        public TimeRange( float start, float end )
        {
            Start = start;
            End = end;
        }

        public float Length { get { return ( this.End - this.Start ); } }

        public bool Check( float frame )
        {
            // For example, with Start 0 and End 10, frame 0 passes and frame 10 fails.
            if( ( this.Start <= frame ) && ( frame < this.End ) ) return true;
            else return false;
        }
    }
}
