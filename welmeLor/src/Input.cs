/*
 * Maps keyboard keys to text names and to the characters they type, using one static table that
 * two lookups scan. FindKey by name turns a stored name into a key and its characters, and FindKey
 * by key goes the other way, giving a key's name or characters. Both scan the table from the top
 * and return the first match. When nothing matches they return an all-default description rather
 * than throwing, so callers must check the result.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace welmeLor
{
    public class Input
    {

        /// <summary>
        /// One table row: a name, the key it stands for, and two characters. The default value,
        /// with a null Name, Keys.None and '\0' in both character slots, is what both lookups
        /// return on a miss, and it is a struct, so each lookup hands back its own copy of the row.
        /// </summary>
        public struct ControlSubdeviceDesc
        {
            /// <summary>
            /// Compared with == in FindKey(string), so a match must be exact and case-sensitive.
            /// Several rows may share one key under different names.
            /// </summary>
            public string Name;
            /// <summary>
            /// Compared with == in FindKey(Keys). When several rows hold the same key, only the
            /// first of them can ever be returned by that lookup.
            /// </summary>
            public Keys Id;

            // ascii table conversion
            public char AsciiLo;
            /// <summary>
            /// Throughout the table this holds the shifted partner of AsciiLo, as in '1' and '!' or
            /// 'q' and 'Q'. Keys whose output does not change, such as the numpad digits, repeat
            /// the same character here.
            /// </summary>
            public char AsciiHi;

            /// <summary>
            /// Used for every row that produces a character. Both characters are stored as given,
            /// with no check that they differ.
            /// </summary>
            public ControlSubdeviceDesc(string name, Keys id, char asciiLo, char asciiHi)
            {
                Name = name; Id = id;
                AsciiLo = asciiLo;
                AsciiHi = asciiHi;
            }

            /// <summary>
            /// Used for keys that type no text. Both characters are set to '\0', which a caller can
            /// test to tell these rows from printable ones.
            /// </summary>
            public ControlSubdeviceDesc(string name, Keys id)
            {
                Name = name; Id = id;
                AsciiLo = (char)0;
                AsciiHi = (char)0;
            }

            /// <summary>
            /// Casts a raw number straight to Keys, so a row can hold a value with no named Keys
            /// member. The table uses this form once, and as with the key-only form, both
            /// characters are '\0'.
            /// </summary>
            public ControlSubdeviceDesc(string name, int id)
            {
                Name = name; Id = (Keys)id;
                AsciiLo = (char)0;
                AsciiHi = (char)0;
            }
        }

        /// <summary>
        /// Row order matters for FindKey(Keys). Each alias comes after the name it duplicates, so a
        /// reverse lookup of Keys.OemMinus yields "OemMinus", not "Minus", and Keys.Enter yields
        /// "Enter", not "Return". Inserting a new alias above its primary row would change the name
        /// the reverse lookup reports.
        /// </summary>
        static ControlSubdeviceDesc[] KeyboardConvertionTbl = new ControlSubdeviceDesc[]
	    {
		    new ControlSubdeviceDesc("Escape",          Keys.Escape),

		    new ControlSubdeviceDesc("1",               Keys.D1,        '1', '!'),
		    new ControlSubdeviceDesc("2",               Keys.D2,        '2', '@'),
		    new ControlSubdeviceDesc("3",               Keys.D3,        '3', '#'),
		    new ControlSubdeviceDesc("4",               Keys.D4,        '4', '$'),
		    new ControlSubdeviceDesc("5",               Keys.D5,        '5', '%'),
		    new ControlSubdeviceDesc("6",               Keys.D6,        '6', '^'),
		    new ControlSubdeviceDesc("7",               Keys.D7,        '7', '&'),
		    new ControlSubdeviceDesc("8",               Keys.D8,        '8', '*'),
		    new ControlSubdeviceDesc("9",               Keys.D9,        '9', '('),
		    new ControlSubdeviceDesc("0",               Keys.D0,        '0', ')'),

		    new ControlSubdeviceDesc("OemMinus",        Keys.OemMinus,  '-', '_'),
		    new ControlSubdeviceDesc("Minus",           Keys.OemMinus,  '-', '_'),  //< Lets preserve old naming (for compatibility)
		    new ControlSubdeviceDesc("OemPlus",         Keys.OemPlus,   '=', '+'),
		    new ControlSubdeviceDesc("Equals",          Keys.OemPlus,   '=', '+'),
		    new ControlSubdeviceDesc("Back",            Keys.Back),

		    new ControlSubdeviceDesc("Tab",             Keys.Tab),


            // QWERTYUOP
		    new ControlSubdeviceDesc("Q",               Keys.Q,         'q', 'Q'),
		    new ControlSubdeviceDesc("W",               Keys.W,         'w', 'W'),
		    new ControlSubdeviceDesc("E",               Keys.E,         'e', 'E'),
		    new ControlSubdeviceDesc("R",               Keys.R,         'r', 'R'),
		    new ControlSubdeviceDesc("T",               Keys.T,         't', 'T'),
		    new ControlSubdeviceDesc("Y",               Keys.Y,         'y', 'Y'),
		    new ControlSubdeviceDesc("U",               Keys.U,         'u', 'U'),
		    new ControlSubdeviceDesc("I",               Keys.I,         'i', 'I'),
		    new ControlSubdeviceDesc("O",               Keys.O,         'o', 'O'),
		    new ControlSubdeviceDesc("P",               Keys.P,         'p', 'P'),

		    new ControlSubdeviceDesc("OemOpenBrackets", Keys.OemOpenBrackets,   '[', '{'),
		    new ControlSubdeviceDesc("LBracket",        Keys.OemOpenBrackets,   '[', '{'),  //< Lets preserve old naming (for compatibility)
		    new ControlSubdeviceDesc("OemCloseBrackets", Keys.OemCloseBrackets, ']', '}'),
		    new ControlSubdeviceDesc("RBracket",        Keys.OemCloseBrackets,  ']', '}'),  //< Lets preserve old naming (for compatibility)

		    new ControlSubdeviceDesc("Enter",           Keys.Enter),
		    new ControlSubdeviceDesc("Return",          Keys.Enter),     //< Lets preserve old naming (for compatibility)
            new ControlSubdeviceDesc("LControl",        Keys.LeftControl),

            // ASDFGHJKL
		    new ControlSubdeviceDesc("A",               Keys.A,         'a', 'A'),
		    new ControlSubdeviceDesc("S",               Keys.S,         's', 'S'),
		    new ControlSubdeviceDesc("D",               Keys.D,         'd', 'D'),
		    new ControlSubdeviceDesc("F",               Keys.F,         'f', 'F'),
		    new ControlSubdeviceDesc("G",               Keys.G,         'g', 'G'),
		    new ControlSubdeviceDesc("H",               Keys.H,         'h', 'H'),
		    new ControlSubdeviceDesc("J",               Keys.J,         'j', 'J'),
		    new ControlSubdeviceDesc("K",               Keys.K,         'k', 'K'),
		    new ControlSubdeviceDesc("L",               Keys.L,         'l', 'L'),

		    new ControlSubdeviceDesc("Semicolon",       Keys.OemSemicolon,    ';', ':'),
		    new ControlSubdeviceDesc("Apostrophe",      Keys.OemQuotes,     '\'', '"'),
		    new ControlSubdeviceDesc("Grave",           Keys.OemTilde,    '`', '~'),
		    new ControlSubdeviceDesc("LShift",          Keys.LeftShift),
		    new ControlSubdeviceDesc("Backslash",       Keys.OemPipe,        '\\', '|'),

		    new ControlSubdeviceDesc("Z",               Keys.Z,         'z', 'Z'),
		    new ControlSubdeviceDesc("X",               Keys.X,         'x', 'X'),
		    new ControlSubdeviceDesc("C",               Keys.C,         'c', 'C'),
		    new ControlSubdeviceDesc("V",               Keys.V,         'v', 'V'),
		    new ControlSubdeviceDesc("B",               Keys.B,         'b', 'B'),
		    new ControlSubdeviceDesc("N",               Keys.N,         'n', 'N'),
		    new ControlSubdeviceDesc("M",               Keys.M,         'm', 'M'),
		    new ControlSubdeviceDesc("Comma",           Keys.OemComma,     ',', '<'),
		    new ControlSubdeviceDesc("Period",          Keys.OemPeriod,    '.', '>'),
		    new ControlSubdeviceDesc("Slash",           Keys.OemQuestion,     '/', '?'),
            new ControlSubdeviceDesc("RShift",          Keys.RightShift),
		    new ControlSubdeviceDesc("Multiply",        Keys.Multiply,  '*', '*'),
		    new ControlSubdeviceDesc("LMenu",           Keys.LeftAlt),
		    new ControlSubdeviceDesc("Space",           Keys.Space,    ' ', ' '),
		    new ControlSubdeviceDesc("Capital",         Keys.CapsLock),
		    new ControlSubdeviceDesc("F1",              Keys.F1),
		    new ControlSubdeviceDesc("F2",              Keys.F2),
		    new ControlSubdeviceDesc("F3",              Keys.F3),
		    new ControlSubdeviceDesc("F4",              Keys.F4),
		    new ControlSubdeviceDesc("F5",              Keys.F5),
		    new ControlSubdeviceDesc("F6",              Keys.F6),
		    new ControlSubdeviceDesc("F7",              Keys.F7),
		    new ControlSubdeviceDesc("F8",              Keys.F8),
		    new ControlSubdeviceDesc("F9",              Keys.F9),
		    new ControlSubdeviceDesc("F10",             Keys.F10),
		    new ControlSubdeviceDesc("NumLock",         Keys.NumLock),
		    new ControlSubdeviceDesc("Scroll",          Keys.Scroll),
		    new ControlSubdeviceDesc("NumPad7",         Keys.NumPad7,    '7', '7'),
		    new ControlSubdeviceDesc("NumPad8",         Keys.NumPad8,    '8', '8'),
		    new ControlSubdeviceDesc("NumPad9",         Keys.NumPad9,    '9', '9'),
		    new ControlSubdeviceDesc("Subtract",        Keys.Subtract,  '-', '-'),
		    new ControlSubdeviceDesc("NumPad4",         Keys.NumPad4,    '4', '4'),
		    new ControlSubdeviceDesc("NumPad5",         Keys.NumPad5,    '5', '5'),
		    new ControlSubdeviceDesc("NumPad6",         Keys.NumPad6,    '6', '6'),
		    new ControlSubdeviceDesc("Add",             Keys.Add,      '+', '+'),
		    new ControlSubdeviceDesc("NumPad1",         Keys.NumPad1,    '1', '1'),
		    new ControlSubdeviceDesc("NumPad2",         Keys.NumPad2,    '2', '2'),
		    new ControlSubdeviceDesc("NumPad3",         Keys.NumPad3,    '3', '3'),
		    new ControlSubdeviceDesc("NumPad0",         Keys.NumPad0,    '0', '0'),
		    new ControlSubdeviceDesc("Decimal",         Keys.Decimal,   '.', '.'),
		    new ControlSubdeviceDesc("F11",             Keys.F11),
		    new ControlSubdeviceDesc("F12",             Keys.F12),
		    new ControlSubdeviceDesc("F13",             Keys.F13),
		    new ControlSubdeviceDesc("F14",             Keys.F14),
		    new ControlSubdeviceDesc("F15",             Keys.F15),

		    new ControlSubdeviceDesc("NumpadEnter",     229),
		    new ControlSubdeviceDesc("RControl",        Keys.RightControl),

		    new ControlSubdeviceDesc("NumpadComma",     Keys.Separator),
		    new ControlSubdeviceDesc("Divide",          Keys.Divide,   '/', '/'),
		    new ControlSubdeviceDesc("SysRq",           Keys.PrintScreen),
		    new ControlSubdeviceDesc("RMenu",           Keys.RightAlt),
		    new ControlSubdeviceDesc("Home",            Keys.Home),
		    new ControlSubdeviceDesc("Up",              Keys.Up),
		    new ControlSubdeviceDesc("Prior",           Keys.PageUp),     //< PageUp & PageDown keep the old names 'Prior' & 'Next'
		    new ControlSubdeviceDesc("Left",            Keys.Left),
		    new ControlSubdeviceDesc("Right",           Keys.Right),
		    new ControlSubdeviceDesc("End",             Keys.End),
		    new ControlSubdeviceDesc("Down",            Keys.Down),
		    new ControlSubdeviceDesc("Next",            Keys.PageDown),
		    new ControlSubdeviceDesc("Insert",          Keys.Insert),
		    new ControlSubdeviceDesc("Delete",          Keys.Delete),
		    new ControlSubdeviceDesc("LWin",            Keys.LeftWindows),
		    new ControlSubdeviceDesc("RWin",            Keys.RightWindows),
		    new ControlSubdeviceDesc("Apps",            Keys.Apps)
	    };

        /// <summary>
        /// Walks the whole table in order and stops at the first row whose Name equals the
        /// argument. For example, "Return" gives Keys.Enter with '\0' characters, while "q" matches
        /// nothing because the row is named "Q". A null or unknown name falls through to the
        /// default result.
        /// </summary>
        public static ControlSubdeviceDesc FindKey(string subdevice)
        {

            // A linear scan over the table of about 120 rows. Duplicate names would be harmless
            // here, since the first row simply wins.
            foreach(var item in KeyboardConvertionTbl)
                if (item.Name == subdevice)
                    return item;


            // The miss result has a null Name and Keys.None, so a caller can detect failure by
            // checking either field.
            return new ControlSubdeviceDesc();
        }

        /// <summary>
        /// The reverse of the name lookup: it returns the first row holding this key. That gives
        /// one canonical name per key even where aliases exist, for example Keys.PageUp gives
        /// "Prior".
        /// </summary>
        public static ControlSubdeviceDesc FindKey(Keys key)
        {

            // Stops at the first row with a matching Id, so the aliases further down the table are
            // never reached.
            foreach (var item in KeyboardConvertionTbl)
                if (item.Id == key)
                    return item;


            // Returned for any key not in the table, such as Keys.F16 or Keys.None itself. Because
            // that result's Id is Keys.None, a miss cannot be told apart from a lookup of
            // Keys.None by Id alone, but its null Name sets it apart.
            return new ControlSubdeviceDesc();
        }
    }


}
