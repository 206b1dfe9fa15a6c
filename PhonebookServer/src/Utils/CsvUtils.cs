using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// Contacts from a CSV file (comma separated, fields may be quoted with "). When the first row
    /// names the columns (Name, Telephone, Mobile, Other, Ring, Group, in any order and case) they
    /// are read by name; otherwise the columns are taken in that order.
    /// </summary>
    public class CsvUtils
    {
        private static readonly string[] COLUMNS = { "name", "telephone", "mobile", "other", "ring", "group" };

        private string _fileName = null;

        public CsvUtils(string fileName)
        {
            _fileName = fileName;
        }

        public List<DirectoryEntry> GetContacts()
        {
            string text;
            using (StreamReader reader = new StreamReader(_fileName, Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();
            }
            List<List<string>> rows = Parse(text);
            List<DirectoryEntry> contacts = new List<DirectoryEntry>();
            if (rows.Count == 0)
                return contacts;

            // column index of each field; positional unless the first row is a header
            int[] index = { 0, 1, 2, 3, 4, 5 };
            List<string> first = rows[0].Select(x => x.Trim().ToLowerInvariant()).ToList();
            int start = 0;
            if (first.Any(x => COLUMNS.Contains(x)))
            {
                for (int i = 0; i < COLUMNS.Length; i++)
                    index[i] = first.IndexOf(COLUMNS[i]);
                start = 1;
            }

            for (int r = start; r < rows.Count; r++)
            {
                List<string> row = rows[r];
                DirectoryEntry contact = new DirectoryEntry();
                contact.Name = Field(row, index[0]);
                contact.Telephone = Field(row, index[1]);
                contact.Mobile = Field(row, index[2]);
                contact.Other = Field(row, index[3]);
                int ring = 0;
                int.TryParse(Field(row, index[4]), out ring);
                contact.Ring = ring;
                contact.Group = Field(row, index[5]);
                if (string.IsNullOrEmpty(contact.Name) && string.IsNullOrEmpty(contact.Telephone))
                    continue;
                contacts.Add(contact);
            }
            return contacts;
        }

        private static string Field(List<string> row, int i)
        {
            if (i < 0 || i >= row.Count)
                return null;
            string value = row[i].Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Rows of fields; a quoted field may hold commas, line breaks and doubled quotes.
        /// </summary>
        private static List<List<string>> Parse(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            bool any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                            quoted = false;
                    }
                    else
                        field.Append(c);
                    continue;
                }
                switch (c)
                {
                    case '"':
                        // a quote opens a quoted field only at its start
                        if (field.Length == 0)
                            quoted = true;
                        else
                            field.Append(c);
                        any = true;
                        break;
                    case ',':
                        row.Add(field.ToString());
                        field.Clear();
                        any = true;
                        break;
                    case '\r':
                        break;
                    case '\n':
                        if (any || field.Length > 0)
                        {
                            row.Add(field.ToString());
                            rows.Add(row);
                        }
                        row = new List<string>();
                        field.Clear();
                        any = false;
                        break;
                    default:
                        field.Append(c);
                        any = true;
                        break;
                }
            }
            if (any || field.Length > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
