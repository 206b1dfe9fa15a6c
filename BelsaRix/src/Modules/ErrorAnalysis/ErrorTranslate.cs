/*
 * Maps fault code and fault string pairs to translation keys, and resolves those keys to language
 * text through LangHelper. AError loads its pairs from an XML file when constructed and rewrites
 * the whole file after each add, remove or store. Tr069Error and TaskError differ only in the file
 * name. For each call, ErrorTranslate picks one of the two from the method name and builds a fresh
 * instance that rereads the file. It then either returns the stored key for fault code 1, or
 * returns resolved text, using substring replacement for strings that contain "@".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaRix.Modules.I18n;

namespace BelsaRix.Modules.ErrorAnalysis
{
    /// <summary>
    /// Holds fault-code/fault-string pairs and their translation keys, loaded from an XML file and
    /// rewritten on every change.
    /// </summary>
    public abstract class AError
    {
        /// <summary>
        /// Full path of the XML file; Write creates its directory first if it is missing.
        /// </summary>
        public string ErrRelsFile { get; set; }
        /// <summary>
        /// In-memory pairs. Every lookup scans this list in order, and changes reach disk only
        /// through Write.
        /// </summary>
        public ErrorRelsList ErrRelsList { get; set; }

        public AError(string file)
        {
            // The path is the CurrentDir of a FileModel created with "ErrorTranslate", joined by
            // "/" to the given name, such as "Tr069Error.xml".
            FileIO.FileModel fileModel = new FileIO.FileModel(null,"ErrorTranslate");
            this.ErrRelsFile = fileModel.CurrentDir+"/"+file;
            // A missing file yields an empty list, so lookups return null or the input string
            // until pairs are stored.
            this.ErrRelsList = ErrorRelsList.Read(this.ErrRelsFile);
        }

        public void AddErrorRel(ErrorRel errRel)
        {
            // A pair already present with the same code and string is ignored, and the file is not
            // rewritten.
            if (this.ErrorRelExist(errRel.FaultCode,errRel.FaultString)) return;
            this.ErrRelsList.Add(errRel);
            // The whole list is serialized again and replaces the previous file contents.
            this.ErrRelsList.Write(this.ErrRelsFile);
        }

        public void RemoveErrorRel(ErrorRel errRel)
        {
            // A pair not present by code and string leaves both the list and the file untouched.
            if(!this.ErrorRelExist(errRel.FaultCode,errRel.FaultString))return;

            this.ErrRelsList.Remove(errRel);
            this.ErrRelsList.Write(this.ErrRelsFile);
        }

        /// <summary>
        /// An entry with the same code and string takes the new translation; otherwise the pair is
        /// added.
        /// </summary>
        public void StoreErrorRel(ErrorRel errRel)
        {
            // Translate is off here so the cached FaultString is not swapped for language text
            // before it is saved.
            ErrorRel ret = this.GetErrorRel(errRel.FaultCode, errRel.FaultString,false);
            if (ret != null)
            {
                ret.FaultCode = errRel.FaultCode;
                ret.TranslateString = errRel.TranslateString;
            }
            else
                this.ErrRelsList.Add(errRel);

            this.ErrRelsList.Write(this.ErrRelsFile);
        }
        /******************
         * If the end-user has not configured the error-log translation file, then the translation would remains the default
         ******************/
        public ErrorRel GetErrorRel(int faultCode, string faultString,bool translate)
        {
            if (this.ErrRelsList.Count == 0) return null;

            foreach (ErrorRel item in this.ErrRelsList)
            {
                // Both code and string must match exactly; the string comparison is ordinal and
                // case-sensitive.
                if (item.FaultCode == faultCode && item.FaultString == faultString)
                {
                    // With translate set, the cached entry's FaultString is overwritten in memory,
                    // so later lookups for the same string no longer match.
                    if (translate && item.TranslateString != null && item.TranslateString.Trim().Length > 0)
                    {
                        string val = LangHelper.GetLangByKey(null, item.TranslateString, "");
                        // A result of "undefined" leaves the cached fault string as it was.
                        if (val != "undefined") item.FaultString = val;
                    }
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Faults marked "name@" are replaced by their translation; the trailing newline form drops
        /// the "@", the other form keeps it.
        /// </summary>
        public string TranslateFault(string faultString)
        {
            if (this.ErrRelsList.Count == 0) return faultString;

            foreach (ErrorRel item in this.ErrRelsList)
            {
                // An entry applies only where its FaultString is directly followed by "@", e.g.
                // "Timeout@" but not "Timeout". Entries are tried in list order, so later entries
                // see text already replaced by earlier ones.
                if (faultString.Contains(item.FaultString + "@"))
                {
                    if (item.TranslateString != null && item.TranslateString.Trim().Length > 0)
                    {
                        string val = LangHelper.GetLangByKey(null, item.TranslateString, "");
                        if (val != "undefined")
                        {
                            if (faultString.Contains(item.FaultString + "@" + Environment.NewLine))
                            {
                                // For example, "Timeout@" plus NewLine plus "next" with resolved
                                // value "T" becomes "T" plus NewLine plus "next".
                                faultString = faultString.Replace(item.FaultString + "@" + Environment.NewLine, val+Environment.NewLine);
                            }
                            else
                            {
                                // Every occurrence of the bare FaultString is replaced here,
                                // including any not followed by "@".
                                faultString = faultString.Replace(item.FaultString, val);
                            }
                        }
                    }
                }
            }

            return faultString;
        }

        /// <summary>
        /// Matches in the same way as GetErrorRel, but without the translation side effect.
        /// </summary>
        public bool ErrorRelExist(int faultCode,string faultString)
        {
            if(this.ErrRelsList.Count == 0) return false;

            foreach (ErrorRel item in this.ErrRelsList)
            {
                if (item.FaultCode == faultCode && item.FaultString == faultString)
                    return true;
            }
            
            return false;
        }
    }

    [Serializable]
    public class ErrorRel
    {
        public int FaultCode { get; set; }
        public string FaultString { get; set; }
        public string TranslateString { get; set; }

        /// <summary>
        /// The public parameterless constructor lets XmlSerializer create entries while reading.
        /// </summary>
        public ErrorRel()
        { }
    }

    [Serializable]
    public class ErrorRelsList : System.ComponentModel.BindingList<ErrorRel>
    {
        /// <summary>
        /// One serializer for the list type is built once and shared by every Read and Write.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer serializer =
            new System.Xml.Serialization.XmlSerializer(typeof(ErrorRelsList));

        /// <summary>
        /// DTD processing is prohibited and no resolver is set, so the XML cannot pull in external
        /// entities.
        /// </summary>
        public static ErrorRelsList Read(string file)
        {
            ErrorRelsList errRelsList;
            if (System.IO.File.Exists(file))
            {
                using (System.IO.Stream reader = System.IO.File.OpenRead(file))
                using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader,
                           new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    errRelsList = serializer.Deserialize(xmlReader) as ErrorRelsList;
                }
            }
            else
            {
                errRelsList = new ErrorRelsList();
            }
            return errRelsList;
        }

        public void Write(string file)
        {
            string path = System.IO.Path.GetDirectoryName(file);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            // FileMode.Create truncates an existing file, so the list on disk is replaced in full.
            using (System.IO.Stream writer = System.IO.File.Open(file, System.IO.FileMode.Create))
            {
                serializer.Serialize(writer, this);
            }
        }
    }

    public class Tr069Error:AError
    {
        private const string ERR_REL_FILE = "Tr069Error.xml";
        public Tr069Error() : base(ERR_REL_FILE) { }
    }

    public class TaskError : AError
    {
        private const string ERR_REL_FILE = "TaskError.xml";
        /// <summary>
        /// A new array is built on each read. GetAdaptError matches method names against it exactly
        /// and case-sensitively.
        /// </summary>
        public static string[] TASK_METHODS
        {
            get
            {
                string[] methods = new string[]
                        {
                            "AssignCardsToEgses",
                            "RemoveCardFromEgs",
                            "SyncCardFromEgs",
                            "UpdateCardToEgs",
                            "AcsParameterTest",
                            "CpeParameterTest"
                        };

                return methods;
            }
        }
        public TaskError():base(ERR_REL_FILE){}
    }

    public class ErrorTranslate
    {
        public ErrorTranslate(){}

        public string Translate(int faultCode, string faultString, string method)
        {
            // Only fault code 1 is looked up; every other code returns the raw string.
            if (faultCode != 1) return faultString;

            AError error = this.GetAdaptError(method);

            ErrorRel errRel = null;
            if (error != null)
            {
                // With translate false, the cached FaultString is returned unmodified.
                errRel = error.GetErrorRel(faultCode, faultString,false);
            }
            else return faultString;
            
            if (errRel != null&& errRel.TranslateString!=null && errRel.TranslateString.Trim().Length>0)
            {
                // The stored key itself is returned, without resolving it through LangHelper as
                // GetTranslation does.
                return errRel.TranslateString;
            }
            
            return faultString;
        }

        /// <summary>
        /// Unlike Translate, any fault code is handled. Strings containing "@" go through
        /// TranslateFault, which ignores faultCode. Other strings are matched exactly with
        /// translation on, so the returned FaultString is the language text when the key resolves.
        /// </summary>
        public string GetTranslation(int faultCode, string faultString, string method)
        {
            AError error = this.GetAdaptError(method);

            ErrorRel errRel = null;
            if (error != null)
            {
                if (faultString!=null && faultString.Contains("@"))
                {
                    faultString = error.TranslateFault(faultString);
                    errRel = null;
                }
                else
                    errRel = error.GetErrorRel(faultCode, faultString,true);
            }
            else return faultString;
            
            if (errRel != null) return errRel.FaultString;
            
            return faultString;
        }

        /// <summary>
        /// Task method names use the task error file; any other non-empty method uses the TR-069
        /// file, and a new instance reloads it each call.
        /// </summary>
        private AError GetAdaptError(string method)
        {
            // Callers treat null as "no table" and return the input string unchanged.
            if (method == null || method.Trim().Length == 0) return null;
            if(TaskError.TASK_METHODS.Contains(method)) return new TaskError();
            return new Tr069Error();
        }
    }
}
