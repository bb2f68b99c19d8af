// GSuiteController.cs defines these two; it stays out of the build until the Google issue lands
// (see the project file), and this file goes then.
using System;
using System.Collections.Generic;

namespace ServiceCensusCore.Controllers
{
    public class WebFieldSQL
    {
        public Int32 ViewID { get; set; }
        public string SQL { get; set; }
    }

    public static class GlobalState
    {
        static List<WebFieldSQL> _sqls;
        public static List<WebFieldSQL> WebFieldSQLs
        {
            get
            {
                if (_sqls == null)
                {
                    _sqls = new List<WebFieldSQL>();
                }
                return _sqls;
            }
        }
    }
}
