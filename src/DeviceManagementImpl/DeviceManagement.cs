/*
 * Holds the type converter, value container and property description that device management uses
 * for interface-object properties. PropertyData keeps one byte buffer, and its typed properties
 * read and write that buffer as big-endian unsigned numbers of one, two or four bytes, or as a
 * six-byte block. Its Info field carries a DevicePropertyInfo naming the object type, property id,
 * data type, mandatory device class and access mode. PT_Converter lets UInt32 values pass through
 * a TypeConverter unchanged.
 */
using System;
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.CoreImpl;
using System.ComponentModel;

namespace Cyteza.EibnetIp.DeviceManagementImpl
{
    #region Device Management classes
       #region PT Converter

            /// <summary>
            /// Adds UInt32 as a source type and a destination type. Converting from or to UInt32
            /// returns the value unchanged, and every other case goes to the base converter.
            /// </summary>
            public class PT_Converter : TypeConverter
           {
                 public override bool CanConvertFrom(ITypeDescriptorContext context, 
                     System.Type sourceType)
                 {
                    if(sourceType == typeof(UInt32)) 
                    {
                        return true;
                    }
                    return base.CanConvertFrom(context, sourceType);
                 }
                 
                 public override object ConvertFrom(ITypeDescriptorContext context, 
                     System.Globalization.CultureInfo culture, object value)
                 {
                     // Only a boxed UInt32 matches here; an Int32 or a string holding the same
                     // number goes to the base converter.
                     if(value is UInt32)
                     {
                         return value;
                     }
                     return base.ConvertFrom(context, culture, value);
                 }

                public override object ConvertTo(ITypeDescriptorContext context,       
                    System.Globalization.CultureInfo culture, object value, System.Type destinationType)
                {
                     if(destinationType == typeof(UInt32)) 
                     {
                         return value;
                      }
                      return base.ConvertTo(context, culture, value, destinationType);
                 }
           }
        #endregion PT Converter
        #region PropertyData
        /// <summary>
        /// holds property data as a uniform class
        /// </summary>
        public class PropertyData
        {
            /// <summary>
            /// The typed accessors below never read this, so its PDT does not choose which view
            /// applies.
            /// </summary>
            protected DevicePropertyInfo m_DPI;
            /// <summary>
            /// One buffer backs every typed view. Each typed setter replaces it with a new array of
            /// that view's size, so the last setter used decides its length.
            /// </summary>
            protected Byte[] m_abyData;

            public PropertyData()
            {
            }

            public DevicePropertyInfo Info
            {
                get
                {
                    return m_DPI;
                }
                
                set
                {
                    m_DPI = value;
                }
            }
                
            public Int32  _PT_UNSIGNED_INT
            {
                get
                {            
                    // A missing buffer, or one shorter than two bytes, reads as 0; bytes past the
                    // first two are ignored.
                    if (m_abyData != null && m_abyData.Length >= 2) 
                    {
                        // Big-endian: bytes {0x12, 0x34} give 0x12*256+0x34 = 4660.
                        return m_abyData[0] * 256 + m_abyData[1];
                    }
                    else
                    {
                        return 0;
                    }
                }

                set
                {
                    m_abyData = new byte[2];
                    
                    // Only the low 16 bits are kept: 70000 (0x11170) stores 0x11, 0x70 and reads
                    // back as 4464.
                    m_abyData[0] = (byte)((value & 0xff00) >> 8);
                    m_abyData[1] = (byte)value;
                }
            }
            public Int64 _PT_UNSIGNED_LONG
            {
                get
                {
                    if (m_abyData != null && m_abyData.Length >= 4) 
                    {
                        // Each byte is cast to Int64 before multiplying so that a first byte of
                        // 0x80 or more cannot overflow Int32; {0xFF,0,0,0} gives 4278190080.
                        return (Int64)m_abyData[0] * 16777216 + 
                                      (Int64)m_abyData[1] * 65536 + 
                                              (Int64)m_abyData[2] * 256 + 
                                                  (Int64)m_abyData[3];
                    }
                    else
                    {
                        return 0;
                    }
                }
                
                set
                {
                    m_abyData    = new byte[4];
                    // Bits above 32 are dropped; 0x01020304 stores 1, 2, 3, 4, and the getter then
                    // returns 16909060.
                    m_abyData[0] = (byte)((value & 0xff000000) >> 24);
                    m_abyData[1] = (byte)((value & 0xff0000)   >> 16);
                    m_abyData[2] = (byte)((value & 0xff00)     >> 8);
                    m_abyData[3] = (byte)( value & 0xff);
                }
            }
            public Int32 _PT_UNSIGNED_CHAR
            {
                get
                {
                    if (m_abyData != null && m_abyData.Length >= 1) 
                    {
                        return m_abyData[0];
                    }
                    else
                    {
                        return 0;
                    }
                }

                set
                {
                    m_abyData = new byte[1];
                    // Only the low 8 bits are stored, so 300 reads back as 44.
                    m_abyData[0] = (byte)(value & 0xff);
                }
            }

            public Byte[] _PT_GENERIC_06
            {
                get
                {
                    // The stored array itself is returned, and a longer buffer is returned whole;
                    // anything under six bytes gives null.
                    if(m_abyData!=null && m_abyData.Length>=6)
                    {
                        return m_abyData;
                    }
                    else
                    {
                        return null;
                    }
                }

                set
                {
                    // An array of exactly six bytes is kept by reference, so later changes the
                    // caller makes to it show through here.
                    if(value.Length==6)
                    {
                        m_abyData = value;
                    }
                    else
                    {
                        // Any other length is copied into a fresh six-byte array: a 4-byte input
                        // leaves the last two bytes 0, and an 8-byte input loses its last two.
                        m_abyData = new byte[6];
                        int nMax = 6;
                        if (value.Length < 6) nMax = value.Length;
                        for (int i=0; i < nMax; i++) 
                        {
                            m_abyData[i] = value[i];
                        }
                    }
                }
            }

            public Byte[] Data
            {
                get 
                {
                    return m_abyData;
                }
                // The buffer is taken as given with no length check; each typed getter then reads
                // only the prefix it needs or falls back to 0 or null.
                set 
                {
                    m_abyData = value;
                }
            }
        }
            

        #endregion PropertyData
        #region DevicePropertyInfo
        /// <summary>
        /// data class holding information on a property
        /// </summary>
        public class DevicePropertyInfo
        {
            /// <summary>
            /// Copies each argument into its matching public field; the fields stay writable
            /// afterwards.
            /// </summary>
            public DevicePropertyInfo(
                CytezaInterfaceObjectType Iot, 
                CytezaPropertyId Pid, 
                PropertyDataType Pdt, 
                EibnetIpDeviceClass MandatoryClass,
                AccessMode AllowedAccess)
            {
                IOT             = Iot;
                PID             = Pid;
                PDT             = Pdt;
                MandatoryForClass   = MandatoryClass;
                Access          = AllowedAccess;
            }
            
            /// <summary>
            /// which object the specified PID resides on
            /// </summary>
            public CytezaInterfaceObjectType IOT;
            /// <summary>
            /// specifies which property this represents
            /// </summary>
            public CytezaPropertyId PID;
            /// <summary>
            /// Type of property value
            /// </summary>
            public PropertyDataType PDT;
            /// <summary>
            /// for which device class this property is mandatory
            /// </summary>
            public EibnetIpDeviceClass MandatoryForClass;
            /// <summary>
            /// access mode to this property
            /// </summary>
            public AccessMode Access;
        }
        #endregion DevicePropertyInfo
    #endregion
}
