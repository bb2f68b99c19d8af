using System;

namespace MqCenCore
{
    public partial class VNLocationCollection
    {
        /// <summary>
        /// The location whose full name (as ResolveFullName writes it, "City > School") is given:
        /// the location of the last name whose parents have the names before it; null when none.
        /// </summary>
        public VNLocation FirstWithFullName(string fullName)
        {
            string[] names = fullName.Split(new[] { " > " }, StringSplitOptions.None);
            VNLocation found = GetByShortName(names[names.Length - 1]);
            VNLocation loc = found;
            for (int i = names.Length - 2; i >= 0 && found != null; i--)
            {
                loc = Get(loc.ParentID);
                if (loc == null || loc.ShortName != names[i])
                    found = null;
            }
            return found;
        }
    }
}
