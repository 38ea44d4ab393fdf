using System;

namespace BootLoadApp.Class
{
    /// <summary>
    /// One byte of the 64K image: its address and its value.
    /// </summary>
    public class HexData
    {
        public int address { get; set; }
        public Byte value { get; set; }
    }

}
