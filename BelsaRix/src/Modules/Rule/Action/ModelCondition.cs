/*
 * Turns an owner and model condition into the MACs of that owner's devices of the model, or null
 * when an input is missing or no device exists.
 */
using MiraLin.Entity.Device;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Modules.Rule.Action
{
    public class ModelCondition : RuleCondition
    {
        /// <summary>
        /// 所属者ID
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 型号
        /// </summary>
        public string Model { get; set; }

        public override List<object> GetTargetList()
        {
            // A whitespace-only Model is not rejected here.
            if (OwnerId == null || Model == null || Model == string.Empty)
            {
                return null;
            }
            DeviceProxy proxy = new DeviceProxy();
            List<DeviceEntity> list = proxy.GetDeviceByModel(Model, OwnerId);
            List<object> result = null;
            if (list != null && list.Count > 0)
            {
                result = new List<object>();
                list.ForEach(x => result.Add(x.Mac));
            }
            return result;
        }
    }
}
