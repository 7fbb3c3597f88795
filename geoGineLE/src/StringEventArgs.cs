/*
 * Carries one string as an event payload, fixed at construction and read through Value.
 */
using System;

namespace sydedor.geoGineLE
{
    public class StringEventArgs : EventArgs
    {
        private string value;
        public StringEventArgs(string value)
        {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }
    }
}
