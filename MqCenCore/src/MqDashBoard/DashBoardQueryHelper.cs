/*
 * Turns the first table of a DataSet into a Data element of Item children. A two-column row
 * becomes an Item with the second column as Value and the first as Field, and a one-column row
 * becomes a Value-only Item. Rows of other widths are ignored, and a null DataSet or one with no
 * tables gives an empty Data element.
 */
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace MqDashBoard
{
    public static class DashBoardQueryHelper
    {
        public static XElement GetXMLFromDataSet(DataSet dataSet)
        {
            XElement Data = new XElement("Data");

            if (dataSet == null || dataSet.Tables.Count == 0)
                return Data;

            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                // A row ("Laptop", 12) becomes Value 12 with Field Laptop; a blank or null first
                // column drops the row.
                if (row.ItemArray.Count() == 2 && !string.IsNullOrWhiteSpace(row[0].ToString()))
                {
                    XElement Item = new XElement("Item", new XElement("Value", row[1]), new XElement("Field", row[0]));
                    Data.Add(Item);
                }
                if (row.ItemArray.Count() == 1)
                {
                    XElement Item = new XElement("Item", new XElement("Value", row[0]));
                    Data.Add(Item);
                }
            }
            return Data;
        }

    }
}
