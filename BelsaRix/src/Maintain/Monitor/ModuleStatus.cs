/*
 * Data holder for one module's reported status: names, enabled flag, pending count, detail objects
 * and a remark.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Maintain.Monitor
{
    public class ModuleStatus
    {
        public string ClassName { get; set; }

        public string ModuleName { get; set; }

        public bool Enable { get; set; }

        public int PendingSize { get; set; }

        public List<Object> Details { get; set; }

        public string Remark { get; set; }
    }
}
