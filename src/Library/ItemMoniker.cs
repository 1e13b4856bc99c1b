/*
 * Turns a name and an id into one string and back, joining them with a spaced delimiter and
 * escaping the id so that a delimiter inside the id cannot split it on reading.
 */
using System;

namespace PriraTor.Connectors.Box.Library
{
    public class ItemMoniker
    {
        public const string DELIMITER = "||";
        public const int DELIMITER_SIZE = 2;

        public string Name { get; set; }
        public string Id { get; set; }

        public string Serialise()
        {
            return string.IsNullOrEmpty(Name) ? Uri.EscapeDataString(Id) : $"{this.Name} {DELIMITER} {Uri.EscapeDataString(Id)}";
        }

        /// <summary>
        /// Null or empty input yields null rather than a moniker.
        /// </summary>
        public static ItemMoniker DeserialiseOrNull(string moniker_string)
        {
            return string.IsNullOrEmpty(moniker_string) ? null : Deserialise(moniker_string);
        }

        public static ItemMoniker Deserialise(string moniker_string)
        {
            string name, id;

            // LastIndexOf is used because the name is not escaped and may itself contain the
            // delimiter; for example "a || b || 12" gives name "a || b" and id "12".
            var index = moniker_string.LastIndexOf(DELIMITER);

            // Without a delimiter the whole string is taken as the id, unescaped as Serialise
            // escaped it.
            if (index > -1)
            {
                name = moniker_string.Substring(0, index).TrimEnd();
                id = Uri.UnescapeDataString(moniker_string.Substring(index + DELIMITER_SIZE).TrimStart());
            }
            else
            {
                name = string.Empty;
                id = Uri.UnescapeDataString(moniker_string);
            }     

            return new ItemMoniker
            {
                Name = name,
                Id = id
            };
        }

    }
}
