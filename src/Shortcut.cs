using System;
using System.IO;
using System.Text;

namespace PRIRETIA.ACE.APM.Server
{
    /// <summary>
    /// A shell link (.lnk) that runs Path with Arguments, written in the binary shell-link format with the
    /// fewest structures a shell needs: the header, a link info with the local path, and the arguments.
    /// </summary>
    internal sealed class Shortcut
    {
        #region Consts
            private static readonly Guid LINK_CLSID = new Guid("00021401-0000-0000-C000-000000000046");
            private static readonly int HEADER_SIZE = 0x4C;
            private static readonly int HAS_LINK_INFO = 0x02;
            private static readonly int HAS_ARGUMENTS = 0x20;
            private static readonly int IS_UNICODE = 0x80;
            private static readonly int SW_SHOWNORMAL = 1;
            private static readonly int LINK_INFO_HEADER_SIZE = 0x1C;
            private static readonly int VOLUME_ID_AND_LOCAL_BASE_PATH = 1;
            private static readonly int VOLUME_ID_SIZE = 0x11;
            private static readonly int DRIVE_FIXED = 3;
        #endregion Consts

        #region Fields
            private string Path_ = null;
            private string Arguments_ = null;
        #endregion Fields

        #region Properties
            public string Path
            {
                get
                {
                    return Path_;
                }

                set
                {
                    Path_ = value;
                }
            }

            public string Arguments
            {
                get
                {
                    return Arguments_;
                }

                set
                {
                    Arguments_ = value;
                }
            }
        #endregion Properties

        public void Save(string linkPath)
        {
            byte[] localBasePath = Encoding.Default.GetBytes(Path_ + "\0");

            using (BinaryWriter writer = new BinaryWriter(File.Create(linkPath)))
            {
                // ShellLinkHeader: size, class id, flags, attributes, three times, file size, icon,
                // show command, hot key and reserved fields.
                writer.Write(HEADER_SIZE);
                writer.Write(LINK_CLSID.ToByteArray());
                writer.Write(HAS_LINK_INFO | HAS_ARGUMENTS | IS_UNICODE);
                writer.Write(0);
                writer.Write(new byte[24]);
                writer.Write(0);
                writer.Write(0);
                writer.Write(SW_SHOWNORMAL);
                writer.Write(new byte[12]);

                // LinkInfo: header, a VolumeID with an empty label, the local base path and an empty
                // common path suffix.
                int localBasePathOffset = LINK_INFO_HEADER_SIZE + VOLUME_ID_SIZE;
                writer.Write(localBasePathOffset + localBasePath.Length + 1);
                writer.Write(LINK_INFO_HEADER_SIZE);
                writer.Write(VOLUME_ID_AND_LOCAL_BASE_PATH);
                writer.Write(LINK_INFO_HEADER_SIZE);
                writer.Write(localBasePathOffset);
                writer.Write(0);
                writer.Write(localBasePathOffset + localBasePath.Length);
                writer.Write(VOLUME_ID_SIZE);
                writer.Write(DRIVE_FIXED);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(localBasePath);
                writer.Write((byte)0);

                // StringData COMMAND_LINE_ARGUMENTS, then the terminal block.
                writer.Write((ushort)Arguments_.Length);
                writer.Write(Encoding.Unicode.GetBytes(Arguments_));
                writer.Write(0);
            }
        }
    }
}
