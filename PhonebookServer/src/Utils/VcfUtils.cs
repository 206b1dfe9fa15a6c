using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// Contacts from a vCard file (versions 2.1, 3.0, 4.0; one or more BEGIN:VCARD...END:VCARD).
    /// FN (else N) is the name, a CELL telephone the mobile, the first other telephone the
    /// telephone and the next one "other"; CATEGORIES is the group.
    /// </summary>
    public class VcfUtils
    {
        private string _fileName = null;

        public VcfUtils(string fileName)
        {
            _fileName = fileName;
        }

        public List<DirectoryEntry> GetContacts()
        {
            List<string> lines = Unfold(File.ReadAllText(_fileName, Encoding.UTF8));
            List<DirectoryEntry> contacts = new List<DirectoryEntry>();
            DirectoryEntry contact = null;
            string structuredName = null;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string[] head = line.Substring(0, colon).Split(';');
                // a group prefix ("item1.TEL") is dropped
                string name = head[0].Substring(head[0].LastIndexOf('.') + 1).ToUpperInvariant();
                string[] parameters = head.Skip(1).Select(x => x.ToUpperInvariant()).ToArray();
                string value = line.Substring(colon + 1);
                if (parameters.Any(x => x == "ENCODING=QUOTED-PRINTABLE" || x == "QUOTED-PRINTABLE"))
                    value = DecodeQuotedPrintable(value);

                if (name == "BEGIN" && value.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
                {
                    contact = new DirectoryEntry();
                    structuredName = null;
                    continue;
                }
                if (contact == null)
                    continue;
                switch (name)
                {
                    case "FN":
                        contact.Name = Unescape(value);
                        break;
                    case "N":
                        // Family;Given;Additional;Prefix;Suffix
                        string[] parts = value.Split(';').Select(Unescape).ToArray();
                        string family = parts[0];
                        string given = parts.Length > 1 ? parts[1] : string.Empty;
                        // Latin names read given then family; CJK names family then given
                        structuredName = (family + given).Any(x => x < 0x80 && char.IsLetter(x))
                            ? (given + " " + family).Trim()
                            : family + given;
                        break;
                    case "TEL":
                        string number = value.Trim();
                        if (number.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                            number = number.Substring(4);
                        if (number.Length == 0)
                            break;
                        if (IsCell(parameters) && contact.Mobile == null)
                            contact.Mobile = number;
                        else if (contact.Telephone == null)
                            contact.Telephone = number;
                        else if (contact.Other == null)
                            contact.Other = number;
                        break;
                    case "CATEGORIES":
                        contact.Group = Unescape(value.Split(',')[0]);
                        break;
                    case "END":
                        if (string.IsNullOrWhiteSpace(contact.Name))
                            contact.Name = structuredName;
                        // a card with only a mobile number keeps it as its telephone
                        if (contact.Telephone == null && contact.Mobile != null)
                        {
                            contact.Telephone = contact.Mobile;
                            contact.Mobile = null;
                        }
                        if (!string.IsNullOrEmpty(contact.Name) || !string.IsNullOrEmpty(contact.Telephone))
                            contacts.Add(contact);
                        contact = null;
                        break;
                }
            }
            return contacts;
        }

        private static bool IsCell(string[] parameters)
        {
            foreach (string p in parameters)
            {
                string v = p.StartsWith("TYPE=") ? p.Substring(5) : p;
                if (v.Trim('"').Split(',').Contains("CELL"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Joins folded lines (a line starting with a space or tab continues the previous one;
        /// a quoted-printable line ending in '=' continues on the next).
        /// </summary>
        private static List<string> Unfold(string text)
        {
            List<string> lines = new List<string>();
            foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (lines.Count > 0 && raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t'))
                    lines[lines.Count - 1] += raw.Substring(1);
                else if (lines.Count > 0 && lines[lines.Count - 1].EndsWith("=")
                         && lines[lines.Count - 1].ToUpperInvariant().Contains("QUOTED-PRINTABLE"))
                    lines[lines.Count - 1] = lines[lines.Count - 1].Substring(0, lines[lines.Count - 1].Length - 1) + raw;
                else
                    lines.Add(raw);
            }
            return lines;
        }

        private static string DecodeQuotedPrintable(string value)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '=' && i + 2 < value.Length
                    && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static string Unescape(string value)
        {
            return value.Replace("\\,", ",").Replace("\\;", ";").Replace("\\n", " ").Replace("\\N", " ").Replace("\\\\", "\\").Trim();
        }
    }
}
