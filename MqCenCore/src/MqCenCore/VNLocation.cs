using System;
using System.Data;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A location (country, region, city, district, school): a choice of the users' Location field,
    /// whose table also keeps its level, its parent, its country and city, and its status.
    /// </summary>
    public class VNLocation
    {
        public enum LevelEnum
        {
            COUNTRY = 1,
            Country = COUNTRY,
            StateProvinceRegion = 2,
            CITY = 3,
            City = CITY,
            District = 4,
            SCHOOL = 5,
            School = SCHOOL
        }

        private readonly MqCensusSessionCore _session;
        private int _parentID;

        public VNLocation(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
        }

        public int ID { get; private set; }
        public string ShortName { get; set; } = "";
        public LevelEnum Level { get; set; }
        public string Country { get; set; } = "";
        public string City { get; set; } = "";
        public Role.Status Status { get; set; } = Role.Status.Active;

        public int ParentID
        {
            get { return _parentID; }
        }

        public void SetParentID(int parentID)
        {
            _parentID = parentID;
        }

        /// <summary>
        /// Adds the location and returns its new ID; a name that exists gives the existing
        /// location's ID, the location left as it is.
        /// </summary>
        public int Add()
        {
            ChoiceTable table = VNLocationCollection.Table(_session);
            ID = table.AddChoiceToDB(ShortName);
            if (ID == ChoiceTable.Take_Next_ID)
                return ID = table.GetID(ShortName.Trim());
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(table.SourceTableName);
            st.AddUpdateSet("nLevel", (int)Level);
            st.AddUpdateSet("nParentID", _parentID);
            st.AddUpdateSet("tCountry", Country ?? "");
            st.AddUpdateSet("tCity", City ?? "");
            st.AddUpdateSet("nStatus", (int)Status);
            st.AddEqualCondition("nID", ID);
            table.ChoicesDataStore.ExecuteNonQuery(st);
            return ID;
        }

        /// <summary>
        /// The names from the given level down to this location, separated by " > ".
        /// </summary>
        public string ResolveFullName(int level)
        {
            string name = ShortName;
            VNLocation parent = _session.Locations.Get(_parentID);
            while (parent != null && (int)parent.Level >= level)
            {
                name = parent.ShortName + " > " + name;
                parent = _session.Locations.Get(parent.ParentID);
            }
            return name;
        }

        internal void Load(DataRow row)
        {
            ShortName = MqCenUtils.IfNull(row["tName"]);
            Level = (LevelEnum)MqCenUtils.IfNullL(row["nLevel"]);
            _parentID = MqCenUtils.IfNullL(row["nParentID"]);
            Country = MqCenUtils.IfNull(row["tCountry"]);
            City = MqCenUtils.IfNull(row["tCity"]);
            Status = (Role.Status)MqCenUtils.IfNullL(row["nStatus"]);
        }
    }

    /// <summary>
    /// The session's locations.
    /// </summary>
    public partial class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        internal static ChoiceTable Table(MqCensusSessionCore session)
        {
            return session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues;
        }

        /// <summary>
        /// The location, or null when there is none with this ID.
        /// </summary>
        public VNLocation Get(int id)
        {
            if (id <= 0)
                return null;
            ChoiceTable table = Table(_session);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(table.SourceTableName);
            st.AddEqualCondition("nID", id);
            VNDataRow row = table.ChoicesDataStore.GetRow(st);
            if (row == null)
                return null;
            VNLocation loc = new VNLocation(_session, id);
            loc.Load(row.DataRow);
            return loc;
        }

        /// <summary>
        /// The location whose ID or name is the key.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            int id;
            if (int.TryParse(key, out id))
                return Get(id);
            int found = Table(_session).GetID(key);
            return found == ChoiceTable.ID_NotFound ? null : Get(found);
        }

        public VNLocation GetByShortName(string name)
        {
            int found = Table(_session).GetID(name);
            return found == ChoiceTable.ID_NotFound ? null : Get(found);
        }

        /// <summary>
        /// The location of the field's list whose name or alias matches, under the parent if one is
        /// given; when there is none and create is set, it is added under the parent.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string nameOrAlias, VNLocation parent, Field levelField, bool create)
        {
            int id;
            levelField.ChoiceValues.FirstNameFromAlias(nameOrAlias, out id);
            VNLocation found = id > 0 ? Get(id) : null;
            if (found != null && (parent == null || found.ParentID == parent.ID))
                return found;
            if (!create)
                return null;
            VNLocation loc = new VNLocation(_session, 0) { ShortName = nameOrAlias, Level = parent == null ? VNLocation.LevelEnum.Country : parent.Level + 1 };
            loc.SetParentID(parent == null ? 0 : parent.ID);
            return loc.Add() > 0 ? loc : null;
        }
    }
}
