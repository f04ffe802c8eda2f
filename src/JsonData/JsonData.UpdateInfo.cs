/*
 * Holds a hash and header pair; its only constructor also serves Newtonsoft, which matches JSON
 * names to its parameters.
 */
using System;

namespace implement.JsonData
{
    [Serializable]
    public class UpdateInfo : JsonDataBase
    {
        public UpdateInfo(string hash, string header)
        {
            this.hash = hash;
            this.header = header;
        }

        public string hash { get; set; }
        public string header { get; set; }
    }
}
