/*
 * Holds a device's identity (manufacturer, OUI, product class and serial number) and moves it to
 * and from a DeviceId element in a SOAP body. Values come from SetDeviceIdInform, called directly
 * or through the four-argument constructor, or from ParseBodyOfThis. Both paths then derive CpeId
 * with the static GetCpeId, and Mac is recomputed from the serial number on every read.
 */
using BelsaRix.AcsServer.Model;
using System;
using System.Xml;

namespace BelsaRix.AcsServer.Struct
{
    public class DeviceId : AbstractStruct
    {
        public const string DEVICEID = "DeviceId";
        public const string MANUFACTURER = "Manufacturer";
        public const string OUI = "OUI";
        public const string PRODUCTCLASS = "ProductClass";
        public const string SERIALNUMBER = "SerialNumber";

        // 设备编号
        public string CpeId { get; private set; }

        // 生产商
        public string Manufacturer { get; private set; }

        // 公司名称的唯一标识符
        public string Oui { get; private set; }

        // 产品名称或型号ID
        public string ProductClass { get; private set; }

        // 设备唯一序列号
        public string SerialNubmer { get; private set; }

        /// <summary>
        /// Returns the last 12 characters of the trimmed serial number, or null if the serial is
        /// null or shorter than 12 after trimming. Example: "SN001122334455" (14 characters) gives
        /// "001122334455".
        /// </summary>
        public string Mac
        {
            get
            {
                if (SerialNubmer == null || SerialNubmer.Trim().Length < 12)
                    return null;

                return SerialNubmer.Trim().Substring(SerialNubmer.Trim().Length - 12);
               
            }
        }

        /// <summary>
        /// Leaves every property null until ParseBodyOfThis or SetDeviceIdInform fills it.
        /// </summary>
        public DeviceId() { }
        public DeviceId(string manufacturer, string oui, string productClass, string serialNubmer) {
            SetDeviceIdInform(manufacturer, oui, productClass, serialNubmer);
        }

        public void SetDeviceIdInform(string manufacturer, string oui, string productClass, string serialNubmer) {
            // Manufacturer may be null. A null OUI, product class or serial number throws before
            // any property changes.
            if (oui == null || productClass == null || serialNubmer == null) {
                throw new ArgumentNullException();
            }
            this.Manufacturer = manufacturer;
            this.Oui = oui;
            this.ProductClass = productClass;
            this.SerialNubmer = serialNubmer;

            // This uses GetCpeId, as when parsing, so the two CpeId values match for the same device.
            this.CpeId = GetCpeId(oui, productClass, serialNubmer);
        }

        public override void AddThisToBody(XmlElement body, SoapMessageModel soapMessageModel)
        {
            // Children are written as Manufacturer, OUI, ProductClass, SerialNumber.
            // ParseBodyOfThis finds them by name, so their order does not matter for reading back.
            XmlElement ele = soapMessageModel.CreateElement(DEVICEID);

            XmlElement manufacturerEle = soapMessageModel.CreateElement(MANUFACTURER);
            manufacturerEle.InnerText = Manufacturer;
            ele.AppendChild(manufacturerEle);

            XmlElement ouiEle = soapMessageModel.CreateElement(OUI);
            ouiEle.InnerText = Oui;
            ele.AppendChild(ouiEle);

            XmlElement productClassEle = soapMessageModel.CreateElement(PRODUCTCLASS);
            productClassEle.InnerText = ProductClass;
            ele.AppendChild(productClassEle);

            XmlElement sn = soapMessageModel.CreateElement(SERIALNUMBER);
            sn.InnerText = SerialNubmer;
            ele.AppendChild(sn);


            body.AppendChild(ele);
        }

        public override void ParseBodyOfThis(XmlElement body, SoapMessageModel soapMessageModel)
        {
            // Expects a DeviceId child holding all four fields. If DeviceId or any field is
            // missing, the lookup helpers throw.
            XmlElement childEle = GetRequestChildElement(soapMessageModel,body, DEVICEID);
            Oui = GetRequestElement(soapMessageModel,childEle, OUI);
            SerialNubmer = GetRequestElement(soapMessageModel,childEle, SERIALNUMBER);
            Manufacturer = GetRequestElement(soapMessageModel,childEle, MANUFACTURER);
            ProductClass = GetRequestElement(soapMessageModel,childEle, PRODUCTCLASS);

            CpeId = GetCpeId(Oui, ProductClass, SerialNubmer);
        }

        /// <summary>
        /// Only the OUI and serial number are used; productClass is ignored. Example: OUI "00AABB"
        /// with serial "X1" gives "00AABB_X1" for any product class.
        /// </summary>
        public static string GetCpeId(string oui, string productClass, string serialNubmer) {
            return oui + "_" + serialNubmer;
        }
    }
}
