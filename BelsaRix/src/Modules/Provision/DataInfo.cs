/*
 * Plain data classes for provisioning pages; ConfigHandler writes each Param property except
 * DisplayName as a child element of the same name.
 */
using System.Collections.Generic;

namespace BelsaRix.Modules.Provision
{
    public class ConfigInfo
    {
        public List<Page> Pages { get; set; }
    }

    public class Page
    {
        public string DisplayName { get; set; }
        public bool Unique { get; set; }
        public List<Param> Params { get; set; }
    }

    public class Param
    {
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string ViewType { get; set; }
        public string ValueType { get; set; }
        /// <summary>
        /// Holds either text or a list of Item entries for radio values.
        /// </summary>
        public object Value { get; set; }
    }

    public class RadioItemList
    {
        public List<Item> Items { get; set; }
    }

    public class Item
    {
        public string DisplayName { get; set; }
        public string ItemValue { get; set; }
    }
}
