/*
 * A TextWriter whose Write and WriteLine pass straight to the base class and which reports
 * Encoding.Unicode.
 */
using System.IO;
using System.Text;

namespace Welvivel.Browser.Classes {
    class DebugWriter : TextWriter {
        public override void WriteLine(string value) {
            base.WriteLine(value);
        }

        public override void Write(string value) {
            base.Write(value);
        }

        public override Encoding Encoding {
            get {
                return Encoding.Unicode;
            }
        }
    }
}
