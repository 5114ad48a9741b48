/*
 * Builds grids of selectable pixel view models at a fixed row-by-column size and keeps them as
 * groups in an observable collection for binding. Each AddGrid call makes a full grid in one
 * color, appends it as a visible, numbered group and advances the counter; DeleteGridAt removes a
 * group by position.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ObmeTo
{
    public class PixelSelectionHandler
    {
        /// <summary>
        /// Only ever increases, so labels stay unique after deletions: add groups 0 and 1, delete
        /// 0, and the next group is "Group 2".
        /// </summary>
        int groupProgressiveCount;
        public class SelectablePixel : ViewModelNotifyBase
        {
            public int index;
            public int row;
            public int col;

            private bool _isSelected { get; set; }
            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    _isSelected = value;
                    // Notifies bound views so selection changes show up.
                    OnPropertyChanged("IsSelected");
                }
            }
            public string SelectedPlotBrush { get; set; }

            public SelectablePixel()
            {
            }
        }

        public class PixelGroup : ViewModelNotifyBase
        {
            public bool IsVisible { get; set; }
            public string PlotBrush { get; set; }
            public string Label { get; set; }
            private string _ratesDataStr = "";
            public string RatesDataStr 
            { 
                get
                {
                    return _ratesDataStr;
                }
                set 
                {
                    _ratesDataStr = value;
                    OnPropertyChanged("RatesDataStr");
                }
            }

            public List<SelectablePixel> SelectablePixelArray { get; set; }
            public PixelGroup() { }
        }

        private int PixelRows { get; set; }
        private int PixelColumns { get; set; }
        public ObservableCollection<PixelGroup> PixelGroups;
        private List<Color> UsedColors = new List<Color>();

        /// <summary>
        /// These sizes apply to every grid built later; a zero or negative size gives empty grids.
        /// </summary>
        public PixelSelectionHandler(int pixelRows, int pixelColumns)
        {
            PixelRows = pixelRows;
            PixelColumns = pixelColumns;

            PixelGroups = new ObservableCollection<PixelGroup>();
        }

        public void AddGrid(Color color)
        {
            List<SelectablePixel> pixelArray = new List<SelectablePixel>();

            for (int r = 0; r < PixelRows; r++)
            {
                for (int c = 0; c < PixelColumns; c++)
                {
                    // Row-major: with 4 columns, row 2, column 3 gives 2*4+3 = 11.
                    int _index = r * PixelColumns + c;
                    // Colors are stored as SolidColorBrush.ToString text, a hex form such as
                    // "#FFFF0000".
                    pixelArray.Add(new SelectablePixel
                    {
                        row = r,
                        col = c,
                        index = _index,
                        SelectedPlotBrush = new SolidColorBrush(color).ToString()
                    });
                }
            }

            PixelGroups.Add(new PixelGroup 
            { 
                IsVisible = true,
                PlotBrush = new SolidColorBrush(color).ToString(), 
                Label = $"Group {groupProgressiveCount}",
                SelectablePixelArray = pixelArray 
            });

            groupProgressiveCount++;
        }

        public void DeleteGridAt(int index)
        {
            // An out-of-range index throws ArgumentOutOfRangeException, and the remaining groups
            // keep their labels.
            PixelGroups.RemoveAt(index);
        }
    }
}
