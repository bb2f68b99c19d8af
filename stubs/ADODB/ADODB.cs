// Stand-in for the ADODB COM library (Microsoft ActiveX Data Objects): only the Recordset members
// the project uses, for in-memory, disconnected recordsets only (no connection, no provider).
// Persisting to ADO XML is done by MqUtilsNET.XML, which reads the records back through these members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ADODB
{
    public enum CursorLocationEnum
    {
        adUseNone = 1,
        adUseServer = 2,
        adUseClient = 3
    }

    public enum CursorTypeEnum
    {
        adOpenUnspecified = -1,
        adOpenForwardOnly = 0,
        adOpenKeyset = 1,
        adOpenDynamic = 2,
        adOpenStatic = 3
    }

    public enum LockTypeEnum
    {
        adLockUnspecified = -1,
        adLockReadOnly = 1,
        adLockPessimistic = 2,
        adLockOptimistic = 3,
        adLockBatchOptimistic = 4
    }

    public enum DataTypeEnum
    {
        adInteger = 3,
        adDouble = 5,
        adDate = 7,
        adBoolean = 11,
        adChar = 129,
        adWChar = 130,
        adVarChar = 200,
        adVarWChar = 202,
        adLongVarWChar = 203
    }

    public enum FieldAttributeEnum
    {
        adFldUnspecified = -1
    }

    public interface Recordset
    {
        object ActiveConnection { get; set; }
        CursorLocationEnum CursorLocation { get; set; }
        CursorTypeEnum CursorType { get; set; }
        LockTypeEnum LockType { get; set; }
        Fields Fields { get; }
        int RecordCount { get; }
        bool EOF { get; }
        void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options);
        void AddNew(object FieldList = null, object Values = null);
        void Update(object Fields = null, object Values = null);
        void MoveFirst();
        void MoveNext();
    }

    public class RecordsetClass : Recordset
    {
        internal readonly List<object[]> Records = new List<object[]>();
        internal int Position = -1;
        private bool _open;

        public RecordsetClass()
        {
            Fields = new Fields(this);
            CursorLocation = CursorLocationEnum.adUseServer;
            CursorType = CursorTypeEnum.adOpenForwardOnly;
            LockType = LockTypeEnum.adLockReadOnly;
        }

        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        public Fields Fields { get; }
        public int RecordCount { get { CheckOpen(); return Records.Count; } }
        public bool EOF { get { CheckOpen(); return Position < 0 || Position >= Records.Count; } }

        /// <summary>
        /// Opens the recordset on its appended fields; only a disconnected open (no source, no
        /// connection) is supported, and -1 (unspecified) keeps the cursor and lock type set before.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            if (_open)
            {
                throw new COMException("Operation is not allowed when the object is open.", unchecked((int)0x800A0E79));
            }
            // Any source or connection is refused here, unlike ADO, which opens a recordset on a
            // command or table through a connection; the Options argument is ignored.
            if (!IsMissing(Source) || !IsMissing(ActiveConnection) || this.ActiveConnection != null)
            {
                throw new NotSupportedException("ADODB stand-in: only disconnected recordsets are supported.");
            }
            if (CursorType != CursorTypeEnum.adOpenUnspecified)
            {
                this.CursorType = CursorType;
            }
            if (LockType != LockTypeEnum.adLockUnspecified)
            {
                this.LockType = LockType;
            }
            _open = true;
        }

        /// <summary>
        /// Adds an empty record (all values null) and makes it the current record.
        /// </summary>
        public void AddNew(object FieldList = null, object Values = null)
        {
            // LockType is never checked, so AddNew and Value writes succeed even under the default
            // read-only lock, where ADO refuses to update the recordset.
            CheckOpen();
            // Passing field names and values fails in this stub, unlike ADO, where AddNew sets
            // those values on the new record.
            CheckNoValues(FieldList, Values);
            Records.Add(new object[Fields.Count]);
            Position = Records.Count - 1;
        }

        /// <summary>
        /// Values are stored as they are set, so there is nothing left to commit in memory.
        /// </summary>
        public void Update(object Fields = null, object Values = null)
        {
            CheckOpen();
            // ADO's Update also accepts fields and values to set; this stub throws when any are
            // given.
            CheckNoValues(Fields, Values);
        }

        public void MoveFirst()
        {
            CheckOpen();
            Position = 0;
        }

        public void MoveNext()
        {
            if (EOF)
            {
                throw new COMException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.", unchecked((int)0x800A0BCD));
            }
            Position++;
        }

        internal bool IsOpen { get { return _open; } }

        internal void CheckOpen()
        {
            if (!_open)
            {
                throw new COMException("Operation is not allowed when the object is closed.", unchecked((int)0x800A0E78));
            }
        }

        private static bool IsMissing(object o)
        {
            return o == null || o == Type.Missing;
        }

        private static void CheckNoValues(object fieldList, object values)
        {
            if (!IsMissing(fieldList) || !IsMissing(values))
            {
                throw new NotSupportedException("ADODB stand-in: set values through Fields[name].Value.");
            }
        }
    }

    public class Fields : IEnumerable
    {
        private readonly RecordsetClass _rs;
        private readonly List<Field> _fields = new List<Field>();

        internal Fields(RecordsetClass rs)
        {
            _rs = rs;
        }

        public int Count { get { return _fields.Count; } }

        /// <summary>
        /// A field by name (case-insensitive, as in ADO) or by zero-based ordinal.
        /// </summary>
        public Field this[object Index]
        {
            get
            {
                if (Index is string name)
                {
                    Field f = _fields.Find(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (f != null)
                    {
                        return f;
                    }
                }
                else if (Index is IConvertible)
                {
                    int i = Convert.ToInt32(Index);
                    if (i >= 0 && i < _fields.Count)
                    {
                        return _fields[i];
                    }
                }
                throw new COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.", unchecked((int)0x800A0CC1));
            }
        }

        /// <summary>
        /// Appends a field before the recordset is opened; a second field of the same name fails.
        /// </summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize = 0, FieldAttributeEnum Attrib = FieldAttributeEnum.adFldUnspecified, object FieldValue = null)
        {
            if (_rs.IsOpen)
            {
                throw new COMException("Operation is not allowed in this context.", unchecked((int)0x800A0C93));
            }
            if (String.IsNullOrEmpty(Name) || _fields.Exists(x => String.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException("Arguments are of the wrong type, are out of acceptable range, or are in conflict with one another.", unchecked((int)0x800A0BB9));
            }
            _fields.Add(new Field(_rs, _fields.Count, Name, Type, DefinedSize));
        }

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }

    public class Field
    {
        private readonly RecordsetClass _rs;
        private readonly int _ordinal;

        internal Field(RecordsetClass rs, int ordinal, string name, DataTypeEnum type, int definedSize)
        {
            _rs = rs;
            _ordinal = ordinal;
            Name = name;
            Type = type;
            DefinedSize = definedSize;
        }

        public string Name { get; }
        public DataTypeEnum Type { get; }
        public int DefinedSize { get; }

        /// <summary>
        /// The value in the current record: DBNull when never set or set to null. Text fields
        /// store the value as a string, and one longer than DefinedSize fails as in ADO.
        /// </summary>
        public object Value
        {
            get
            {
                return CurrentRecord()[_ordinal] ?? DBNull.Value;
            }
            set
            {
                object[] record = CurrentRecord();
                object v = value == null || value is DBNull ? null : value;
                if (v != null && IsText(Type))
                {
                    string s = Convert.ToString(v);
                    if (Type != DataTypeEnum.adLongVarWChar && DefinedSize > 0 && s.Length > DefinedSize)
                    {
                        throw new COMException("Multiple-step operation generated errors. Check each status value.", unchecked((int)0x80040E21));
                    }
                    v = s;
                }
                // Non-text values are stored as given, without the conversion to the field's
                // declared type that ADO does on assignment.
                record[_ordinal] = v;
            }
        }

        private static bool IsText(DataTypeEnum type)
        {
            return type == DataTypeEnum.adChar || type == DataTypeEnum.adWChar || type == DataTypeEnum.adVarChar
                || type == DataTypeEnum.adVarWChar || type == DataTypeEnum.adLongVarWChar;
        }

        private object[] CurrentRecord()
        {
            if (_rs.EOF)
            {
                throw new COMException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.", unchecked((int)0x800A0BCD));
            }
            return _rs.Records[_rs.Position];
        }
    }
}
