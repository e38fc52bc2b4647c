using System.Linq;
using System.Windows;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// Hit-tests a set of contours drawn in pixel coordinates.
    /// </summary>
    public class PolyLinesElement_VM
    {
        #region Public Methods
        public PolyLinesElement_VM(IPolyLines_VM _poly_lines)
        {
            PolyLines = _poly_lines;
        }
        /// <summary>
        /// Determines whether a poly_lines is at a specified position which is in pixels
        /// </summary>
        /// <param name="_position"></param>
        /// <param name="_poly_lines"></param>
        /// <param name="_tolerance"></param>
        /// <returns></returns>
        public bool IsAtPosition(Point _position, IPolyLines_VM _poly_lines, double _tolerance)
        {
            // A hidden or collapsed set of lines never counts as a hit.
            if ((_poly_lines?.PolyLines == null) || (_poly_lines.Visibility != System.Windows.Visibility.Visible))
                return false;

            // go through all contours
            foreach (var points in _poly_lines.PolyLines)
            {
                // go through all points of the current contour
                if (points.Count == 1)
                {
                    // A contour with one point is tested as a point; for longer contours only
                    // consecutive segments are tested, and the last point is not joined back to
                    // the first.
                    if ((_position - points.FirstOrDefault()).Length < _tolerance)
                        return true;
                }
                for (int i = 1; i < points.Count; i++)
                {
                    if (DistancePointToSegment(_position, points[i - 1], points[i]) < _tolerance)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether a poly_lines is at a specified position which is in pixels
        /// </summary>
        /// <param name="_position"></param>
        /// <param name="_tolerance"></param>
        /// <returns></returns>
        public bool IsAtPosition(Point _position, double _tolerance)
        {
            return IsAtPosition(_position, PolyLines, _tolerance);
        }

        #endregion
        #region Private Properties
        private IPolyLines_VM PolyLines { get; set; }

        #endregion
        /// <summary>
        /// Returns the shortest distance from _p to the closed segment: the distance to the nearer
        /// end when the projection falls outside it, otherwise the perpendicular distance.
        /// </summary>
        internal double DistancePointToSegment(Point _p, Point _segment_p0, Point _segment_p1)
        {
            Vector segment_vector = _segment_p1 - _segment_p0;
            // segment is in fact a point
            if (segment_vector.Length == 0)
                return Distance(_p, _segment_p0);
            double segment_length = segment_vector.Length;
            segment_vector.Normalize();

            Vector p_vector = _p - _segment_p0;
            double p_length = p_vector.Length;

            // This check also avoids normalising a zero vector below.
            if (p_length == 0)
                return 0;

            p_vector.Normalize();
            double projection = p_vector * segment_vector;

            // p is behind the start pont of the segment
            if (projection <= 0)
                return p_length;

            // p_length times the cosine gives the distance along the segment; for example p at
            // (3,4) on the segment (0,0) to (10,0) projects to (3,0), and the distance is 4.
            Point p_projection = _segment_p0 + p_length * projection * segment_vector;
            p_vector = p_projection - _segment_p0;
            // projection is behind the end point of the segment
            if (segment_length <= p_vector.Length)
                return Distance(_p, _segment_p1);
            projection = Distance(_p, p_projection);
            return projection;
        }

        private double Distance(Point _p0, Point _p1) => (_p1 - _p0).Length;

    }
}
