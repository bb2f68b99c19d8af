using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MqUtilsNET
{
    /// <summary>
    /// Saves a recordset in ADO's persisted XML format (what Recordset.Save with adPersistXML
    /// writes) and reads such a file back into a DataSet.
    /// </summary>
    public static class XML
    {
        private static readonly XNamespace S = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private static readonly XNamespace DT = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private static readonly XNamespace RS = "urn:schemas-microsoft-com:rowset";
        private static readonly XNamespace Z = "#RowsetSchema";

        /// <summary>
        /// Writes every record of rs to path, replacing an existing file; null values are left
        /// out of their z:row. A null recordset (an empty table) is logged and writes nothing, so
        /// an existing file stays as it was. A failed write is logged and rethrown, and leaves no
        /// partly written file.
        /// </summary>
        public static void RecordsetToADOXML(ADODB.Recordset rs, string path)
        {
            if (rs == null)
            {
                MqEventLog.LogInformation("XML.RecordsetToADOXML, no recordset, nothing saved to:" + path);
                return;
            }

            try
            {
                int count = rs.Fields.Count;
                string[] attrNames = new string[count];
                HashSet<string> used = new HashSet<string>();
                for (int i = 0; i < count; i++)
                {
                    string name = rs.Fields[i].Name;
                    if (IsPlainName(name))
                    {
                        attrNames[i] = name;
                        used.Add(name);
                    }
                }
                // As ADO does, a name that can't be an XML attribute is written as c<ordinal>,
                // with the real name in rs:name.
                for (int i = 0; i < count; i++)
                {
                    if (attrNames[i] == null)
                    {
                        string name = "c" + i;
                        while (used.Contains(name))
                        {
                            name = "c" + name;
                        }
                        attrNames[i] = name;
                        used.Add(name);
                    }
                }

                XElement rowType = new XElement(S + "ElementType", new XAttribute("name", "row"),
                                                new XAttribute("content", "eltOnly"), new XAttribute(RS + "updatable", "true"));
                for (int i = 0; i < count; i++)
                {
                    ADODB.Field field = rs.Fields[i];
                    XElement dataType = new XElement(S + "datatype", new XAttribute(DT + "type", XDRType(field.Type)));
                    if (XDRType(field.Type) == "string")
                    {
                        dataType.Add(new XAttribute(DT + "maxLength", field.DefinedSize));
                    }
                    XElement attrType = new XElement(S + "AttributeType", new XAttribute("name", attrNames[i]));
                    if (attrNames[i] != field.Name)
                    {
                        attrType.Add(new XAttribute(RS + "name", field.Name));
                    }
                    attrType.Add(new XAttribute(RS + "number", i + 1), new XAttribute(RS + "nullable", "true"),
                                 new XAttribute(RS + "write", "true"), dataType);
                    rowType.Add(attrType);
                }
                rowType.Add(new XElement(S + "extends", new XAttribute("type", "rs:rowbase")));

                XElement data = new XElement(RS + "data");
                if (rs.RecordCount > 0)
                {
                    for (rs.MoveFirst(); !rs.EOF; rs.MoveNext())
                    {
                        XElement row = new XElement(Z + "row");
                        for (int i = 0; i < count; i++)
                        {
                            object value = rs.Fields[i].Value;
                            if (value != null && !(value is DBNull))
                            {
                                row.Add(new XAttribute(attrNames[i], FormatValue(value)));
                            }
                        }
                        data.Add(row);
                    }
                }

                XElement root = new XElement("xml",
                                             new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
                                             new XAttribute(XNamespace.Xmlns + "dt", DT.NamespaceName),
                                             new XAttribute(XNamespace.Xmlns + "rs", RS.NamespaceName),
                                             new XAttribute(XNamespace.Xmlns + "z", Z.NamespaceName),
                                             new XElement(S + "Schema", new XAttribute("id", "RowsetSchema"), rowType),
                                             data);

                // Control characters that XML 1.0 forbids are written as character references
                // instead of failing the whole file; XMLADOFileToDataSet reads them back.
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true,
                                                                     OmitXmlDeclaration = true, CheckCharacters = false };
                using (MemoryStream buffer = new MemoryStream())
                {
                    using (XmlWriter writer = XmlWriter.Create(buffer, settings))
                    {
                        root.WriteTo(writer);
                    }
                    File.WriteAllBytes(path, buffer.ToArray());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads an ADO XML file into a DataSet with one table: a string column per schema
        /// attribute type, in schema order and under the field's own name, and a row per z:row
        /// (a missing attribute is DBNull), changes accepted. Returns null when the file can't be
        /// read.
        /// </summary>
        public static DataSet XMLADOFileToDataSet(string path)
        {
            DataSet dataSet = null;

            try
            {
                XDocument doc;
                using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false }))
                {
                    doc = XDocument.Load(reader);
                }

                XElement rowType = doc.Root.Element(S + "Schema").Elements(S + "ElementType")
                                      .First(e => (string)e.Attribute("name") == "row");
                DataTable table = new DataTable("Table");
                List<string> attrNames = new List<string>();
                foreach (XElement attrType in rowType.Elements(S + "AttributeType"))
                {
                    string name = (string)attrType.Attribute("name");
                    attrNames.Add(name);
                    table.Columns.Add((string)attrType.Attribute(RS + "name") ?? name, typeof(string));
                }

                // Rows saved with pending batch changes sit in rs:insert or rs:update; deleted rows
                // and the original values of updated rows are not part of the data.
                foreach (XElement zRow in doc.Root.Element(RS + "data").Descendants(Z + "row"))
                {
                    XName parent = zRow.Parent.Name;
                    if (parent == RS + "delete" || parent == RS + "original")
                    {
                        continue;
                    }
                    DataRow row = table.NewRow();
                    for (int i = 0; i < attrNames.Count; i++)
                    {
                        XAttribute attr = zRow.Attribute(attrNames[i]);
                        row[i] = attr == null ? (object)DBNull.Value : attr.Value;
                    }
                    table.Rows.Add(row);
                }
                table.AcceptChanges();

                dataSet = new DataSet();
                dataSet.Tables.Add(table);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return dataSet;
        }

        private static bool IsPlainName(string name)
        {
            try
            {
                return name.IndexOf(':') < 0 && XmlConvert.VerifyName(name) != null;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private static string FormatValue(object value)
        {
            if (value is DateTime date)
            {
                return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is bool flag)
            {
                return flag ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string XDRType(ADODB.DataTypeEnum type)
        {
            switch (type)
            {
                case ADODB.DataTypeEnum.adInteger:
                    return "int";
                case ADODB.DataTypeEnum.adDouble:
                    return "float";
                case ADODB.DataTypeEnum.adBoolean:
                    return "boolean";
                case ADODB.DataTypeEnum.adDate:
                    return "dateTime";
                default:
                    return "string";
            }
        }
    }
}
