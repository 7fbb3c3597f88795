/*
 * Carries one keyboard key as an event payload, read back through Value by the key-rebinding
 * handlers.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace sydedor.geoGineLE {
    public class KeyEventArgs : EventArgs {
        private Keys value;

        public KeyEventArgs(Keys value) {
            this.value = value;
        }

        public Keys Value {
            get {
                return value;
            }
        }
    }
}
