/*
 * Reads and writes DataRow values for dynamic fields, starting from either a field GID or a
 * numeric field ID. A GID is first resolved to a Field through the field collection, and the
 * field's ID is then mapped to a row column name. Errors are logged: getters then return null and
 * the setter returns false.
 */
using System;
using System.Data;


namespace CyneZo
{
    public partial class VNDtsDataReader
   {
        private FieldCollection m_oFlds;
        private  MqSQL10.CMqSQLFieldCol m_oSQLFlds;

        public VNDtsDataReader(FieldCollection oFlds, MqSQL10.CMqSQLFieldCol oSQLFlds)
        {
            m_oFlds = oFlds;
            m_oSQLFlds = oSQLFlds;
        }



        /// <summary>
        /// Gives null when the GID matches no field, when no column is mapped, or when an error is
        /// caught.
        /// </summary>
        public object GetItem(string sFieldGID, DataRow oRow)
        {

            try
            {

                object item = null;
                Field f = m_oFlds.GetField(sFieldGID, true);
                if (f != null)
                {

                    item = GetItem(f.ID, oRow);

                }
                return item;
            }
            catch (Exception ee)
            {
                MqUtilsNET.MqEventLog.LogError(ee);
                return null;
            }
        }


        public object GetItem(int iFldID, DataRow oRow)
        {

            try
            {

                object item = null;
                string cName = GetRowColumnName(iFldID);
                // A field with no mapped column yields null rather than an error.
                if (cName != null)
                {
                    item = oRow[cName];
                }
                return item;
            }
            catch (Exception ee)
            {
                MqUtilsNET.MqEventLog.LogError(ee);
                return null;
            }
        }


        /// <summary>
        /// Returns true when the value was written.
        /// </summary>
        public bool SetItem(string sFieldGID, DataRow oRow, object value)
        {

            try
            {

                bool bRet = false;
                Field f = m_oFlds.GetField(sFieldGID, true);
                if (f != null)
                {
                    string cName = GetRowColumnName(f.ID);
                    if (cName != null)
                    {
                        oRow[cName] = value;
                        bRet = true;
                    }
                }
                return bRet;
            }
            catch (Exception ee)
            {
                MqUtilsNET.MqEventLog.LogError(ee);
                return false;
            }

        }
   }
}
