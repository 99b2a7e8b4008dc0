/*
 * Holds an on/off flag, on by default, and a list of extra strings that starts empty.
 */
using System.Collections.Generic;

namespace CydaZo {
    public class ConfigJogoAuto {
        public bool Ligado = true;
        public List<string> Extras = new List<string>();
    }
}
