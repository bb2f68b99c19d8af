/*
 * Models a dashboard as widgets placed in numbered columns, each with a position inside its
 * column, and converts that model to and from a settings string such as
 * "column1=1,4&column2=3&column3=". A layout is normally read from the saved string, changed
 * through AddWidgets or RemoveWidgets, and written back with GetSettingsString. The string holds
 * only widget IDs and their order, so heights read from it are 0 until AddWidgets loads them from
 * the available-widgets XML. Heights matter only when AddWidgets chooses a column.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// One placed widget; Position orders widgets within a column, starting at 1 except for the
    /// header, which takes 0.
    /// </summary>
    public class InstalledWidget
    {
        public int WidgetID { get; set; }
        public int Column { get; set; }
        public int Position { get; set; }
        public int Height { get; set; }
        public InstalledWidget(){}
        public InstalledWidget(int WidgetID, int Column, int Position, int Height = 0)
        {
            this.WidgetID = WidgetID;
            this.Column = Column;
            this.Position = Position;
            this.Height = Height;
        }
    }

    public class DashBoardLayout
    {
        /// <summary>
        /// Widget 1 is treated as the header and is always placed first in column 1.
        /// </summary>
        private const int HeaderWidgetID = 1;

        public int ColumnCount { get; set; }
        public List<InstalledWidget> InstalledWidgets { get; set; }

        public DashBoardLayout()
        {
            // The column count is fixed at 3 and is not read from the settings string.
            ColumnCount = 3;
            Clear();
        }


        public DashBoardLayout(string SettingsString)
        {
            ColumnCount = 3;
            Clear();
            PopulateFromSettingsString(SettingsString);
        }

        public void Clear()
        {
            InstalledWidgets = new List<InstalledWidget>();
        }

        public void RemoveWidgets(string WidgetIDs)
        {
            // Empty entries are dropped, so "3,,5" gives 3 and 5; a non-numeric entry makes
            // int.Parse throw.
            string[] splitIDs = WidgetIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            RemoveWidgets(splitIDs.Select(x => int.Parse(x)).ToList());
        }

        public void RemoveWidgets(List<int> WidgetIDs)
        {
            foreach (int widgetID in WidgetIDs)
            {
                // Every entry with the ID is removed and the other positions keep their numbers,
                // which can leave gaps.
                InstalledWidgets.RemoveAll(w => w.WidgetID == widgetID);
            }

        }

        public void AddWidgets(string WidgetIDs, XElement AvailableWidgets)
        {
            string[] splitIDs = WidgetIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            AddWidgets(splitIDs.Select(x => int.Parse(x)).ToList(), AvailableWidgets);

        }

        public void AddWidgets(List<int> WidgetIDs, XElement AvailableWidgets)
        {

            // Existing widgets get their heights from AvailableWidgets because the settings string
            // stores none; a widget missing from that XML gives a null element, and a duplicated
            // ID makes SingleOrDefault throw.
            foreach (var installedWidget in InstalledWidgets)
            {

                XElement wid = AvailableWidgets
                       .Descendants("UserWidget")
                       .SingleOrDefault(w => int.Parse(w.Element("ID").Value) == installedWidget.WidgetID);

                installedWidget.Height = int.Parse(wid.Element("Height").Value);
            }

            if (WidgetIDs.Contains(HeaderWidgetID)) //handle header
            {
                XElement wid = AvailableWidgets
                       .Descendants("UserWidget")
                       .SingleOrDefault(w => int.Parse(w.Element("ID").Value) == HeaderWidgetID);

                InstalledWidgets.Add(new InstalledWidget(HeaderWidgetID, 1, 0, int.Parse(wid.Element("Height").Value)));
                // The header is removed from the caller's own list, and only its first occurrence
                // is removed.
                WidgetIDs.Remove(HeaderWidgetID);

            }

            //Lets find the smallest column
            foreach (int widgetID in WidgetIDs)
            {
                XElement wid = AvailableWidgets
                  .Descendants("UserWidget")
                  .SingleOrDefault(w => int.Parse(w.Element("ID").Value) == widgetID);

                // The column totals are rebuilt for each new widget, so widgets placed earlier in
                // the loop count toward the next choice.
                Dictionary<int, int> SumOfColumnHeights = new Dictionary<int, int>();

                for (int iColumnID = 1; iColumnID <= this.ColumnCount; iColumnID++)
                {
                    int iColumnTotal = this.InstalledWidgets.Where(c => c.Column == iColumnID).Sum(c => c.Height);
                    SumOfColumnHeights.Add(iColumnID, iColumnTotal);                   

                }
                // With totals of 300, 200 and 250, column 2 is the shortest and receives the
                // widget.
                int iShortestColumnID = SumOfColumnHeights.OrderBy(c => c.Value).FirstOrDefault().Key;

                // The widget goes after the highest position already in the column, so positions 1
                // and 2 give 3 and an empty column gives 1.
                int position = this.InstalledWidgets.Where(c => c.Column == iShortestColumnID).Select(c => c.Position).DefaultIfEmpty(0).Max() + 1;
                this.InstalledWidgets.Add(new InstalledWidget(widgetID, iShortestColumnID, position, int.Parse(wid.Element("Height").Value)));

            }

        }

        /// <summary>
        /// Writes every column, empty ones included, in position order; for example
        /// "column1=1,4&amp;column2=3&amp;column3=".
        /// </summary>
        public string GetSettingsString()
        {
            string retVal = "";

            for (int i = 1; i <= ColumnCount; i++)
            {
                if (i > 1) retVal += "&";

                retVal += "column" + i + "=";


                var columnWidgets = InstalledWidgets.Where(w => w.Column == i).OrderBy(w => w.Position);

                int j = 0;
                foreach (var widget in columnWidgets)
                {
                    j++;
                    retVal += widget.WidgetID;
                    if (j != columnWidgets.Count()) retVal += ",";
                }

            }

            return retVal;
        }

        /// <summary>
        /// Appends to the current list without clearing it, so calling it on a filled layout adds
        /// duplicates.
        /// </summary>
        public void PopulateFromSettingsString(string SettingsString)
        {
            string[] colPairs = SettingsString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string colPair in colPairs)
            {
                int equalsIndex = colPair.LastIndexOf("=");
                if (equalsIndex >= 0)
                {
                    string data = colPair.Substring(equalsIndex + 1);
                    // Only the single character just before "=" is read as the column number, so
                    // the format supports columns 1 to 9 only.
                    int column = int.Parse(colPair.Substring(equalsIndex - 1, 1));


                    string[] ids = data.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // Positions are renumbered from 1 in stored order, so the header's position 0
                    // comes back as 1.
                    int j = 1;
                    foreach (string id in ids)
                    {
                        InstalledWidget widget = new InstalledWidget();
                        widget.WidgetID = int.Parse(id);
                        widget.Column = column;
                        widget.Position = j;
                        InstalledWidgets.Add(widget);
                        j++;
                    }
                }
            }
        }

    }
}
