/*
 * Holds the values a wrap layout derives together: the count of visible children, the size of one
 * cell and the resulting row and column counts, all set only through the constructor.
 */
using Xamarin.Forms;

namespace CalneZa.View
{
    // Number of visible child elements, cell size and columns and rows are computed on certain occasions
    internal struct DSWrapLayoutData
    {
        public int VisibleChildCount { get; private set; }
        public Size CellSize { get; private set; }
        public int Rows { get; private set; }
        public int Columns { get; private set; }

        public DSWrapLayoutData(int visibleChildCount, Size cellSize, int rows, int columns)
        {
            VisibleChildCount = visibleChildCount;
            CellSize = cellSize;
            Rows = rows;
            Columns = columns;
        }
    }
}
