/*
 * Holds one MCU model read from the XML list: three identifying bytes and a display name.
 */
using System;

namespace BootLoadApp.Class
{
    public class MCUType
    {
        public Byte MCU_Class { get; set; }
        public Byte MCU_SubClass { get; set; }
        public Byte MCU_ThirdClass { get; set; }
        public string name { get; set; }
    }

}
