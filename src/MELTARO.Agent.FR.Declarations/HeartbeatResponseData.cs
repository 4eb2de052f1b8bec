/*
 * Holds a heartbeat reply and turns it into one string and back, in five numbered layouts. Each
 * NormalizeVn method writes a version tag first and then a fixed run of fields through Normalizer.
 * DeNormalize reads that tag and then the same fields in the same order, passing one index by ref
 * from read to read. Each layout after 2 keeps the fields of the one before and appends new ones
 * at the end. A writer and its matching reader case must list the same fields in the same order,
 * or every later field is read from the wrong place.
 */
using System;
using System.Text;
using Universal.Common.Serialization;

namespace MELTARO.Agent.FR.Declarations
{
    public class HeartbeatResponseData
    {
        /// <summary>
        /// Names the newest layout, which is also the one Normalize falls back to.
        /// </summary>
        public const string DefaultDataVersion = "5";

        public DateTimeOffset CurrentSystemTime;
        /// <summary>
        /// Only layout 1 writes and reads this; later layouts carry PackageVersion in its place.
        /// </summary>
        public string PackageLink;
        public string PackageVersion;
        public string PackageHash;
        public int PackageSize;
        public DateTimeOffset UpdateHoldUntil;
        /// <summary>
        /// Carried from layout 3 on; older layouts leave it at 0 when read.
        /// </summary>
        public int PackageState;
        /// <summary>
        /// This and FriendRegisterAttachmentXml are carried only by layout 5, written with
        /// Normalize2 and read with DeNormalizeByteArray.
        /// </summary>
        public byte[] FriendRegisterReferenceXml;
        public byte[] FriendRegisterAttachmentXml;
        /// <summary>
        /// Carried from layout 4 on.
        /// </summary>
        public string CloudCommand;

        public string NormalizeV2()
        {
            var buffer = new StringBuilder();
            // The tag is written first so DeNormalize can pick the matching case; it must equal
            // that case's label.
            buffer.Append(Normalizer.Normalize("2", false));
            buffer.Append(Normalizer.Normalize(CurrentSystemTime));
            buffer.Append(Normalizer.Normalize(PackageVersion, false));
            buffer.Append(Normalizer.Normalize(PackageHash, false));
            buffer.Append(Normalizer.Normalize(PackageSize));
            buffer.Append(Normalizer.Normalize(UpdateHoldUntil));
            return buffer.ToString();
        }

        public string NormalizeV3()
        {
            var buffer = new StringBuilder();
            buffer.Append(Normalizer.Normalize("3", false));
            buffer.Append(Normalizer.Normalize(CurrentSystemTime));
            buffer.Append(Normalizer.Normalize(PackageVersion, false));
            buffer.Append(Normalizer.Normalize(PackageHash, false));
            buffer.Append(Normalizer.Normalize(PackageSize));
            buffer.Append(Normalizer.Normalize(UpdateHoldUntil));
            // PackageState is the one field layout 3 adds to layout 2.
            buffer.Append(Normalizer.Normalize(PackageState));
            return buffer.ToString();
        }

        public string NormalizeV4()
        {
            var buffer = new StringBuilder();
            buffer.Append(Normalizer.Normalize("4", false));
            buffer.Append(Normalizer.Normalize(CurrentSystemTime));
            buffer.Append(Normalizer.Normalize(PackageVersion, false));
            buffer.Append(Normalizer.Normalize(PackageHash, false));
            buffer.Append(Normalizer.Normalize(PackageSize));
            buffer.Append(Normalizer.Normalize(UpdateHoldUntil));
            buffer.Append(Normalizer.Normalize(PackageState));
            // CloudCommand is the one field layout 4 adds to layout 3.
            buffer.Append(Normalizer.Normalize(CloudCommand, false));
            return buffer.ToString();
        }

        public string NormalizeV5()
        {
            var buffer = new StringBuilder();
            buffer.Append(Normalizer.Normalize("5", false));
            buffer.Append(Normalizer.Normalize(CurrentSystemTime));
            buffer.Append(Normalizer.Normalize(PackageVersion, false));
            buffer.Append(Normalizer.Normalize(PackageHash, false));
            buffer.Append(Normalizer.Normalize(PackageSize));
            buffer.Append(Normalizer.Normalize(UpdateHoldUntil));
            buffer.Append(Normalizer.Normalize(PackageState));
            buffer.Append(Normalizer.Normalize(CloudCommand, false));
            // The byte arrays go through Normalize2, not Normalize, so they must be read back with
            // DeNormalizeByteArray.
            buffer.Append(Normalizer.Normalize2(FriendRegisterReferenceXml));
            buffer.Append(Normalizer.Normalize2(FriendRegisterAttachmentXml));
            return buffer.ToString();
        }

        public string NormalizeV1()
        {
            var buffer = new StringBuilder();
            buffer.Append(Normalizer.Normalize("1", false));
            buffer.Append(Normalizer.Normalize(CurrentSystemTime));
            // Layout 1 writes PackageLink where later layouts write PackageVersion, so
            // PackageVersion is dropped here even when it is set.
            buffer.Append(Normalizer.Normalize(PackageLink, false));
            buffer.Append(Normalizer.Normalize(PackageHash, false));
            buffer.Append(Normalizer.Normalize(PackageSize));
            buffer.Append(Normalizer.Normalize(UpdateHoldUntil));
            return buffer.ToString();
        }

        /// <summary>
        /// Picks the writer for a layout tag. Any other value, including null, matches no case and
        /// gives layout 5. For example, "7" yields the same string as "5", whose tag says "5".
        /// </summary>
        public string Normalize(string dataVersion)
        {
            switch (dataVersion)
            {
                case "1": return NormalizeV1();
                case "2": return NormalizeV2();
                case "3": return NormalizeV3();
                case "4": return NormalizeV4();
                case "5": return NormalizeV5();
            }
            return NormalizeV5();
        }

        /// <summary>
        /// Starts reading at position 0 of the whole string. Use the ref overload to read a reply
        /// that sits inside a longer string.
        /// </summary>
        public static HeartbeatResponseData DeNormalize(string concatenatedParameters)
        {
            int index = 0;
            return DeNormalize(concatenatedParameters, ref index);
        }

        /// <summary>
        /// Reads one reply starting at index. Each Normalizer read gets index by ref, so the caller
        /// gets it back as the last read left it.
        /// </summary>
        public static HeartbeatResponseData DeNormalize(string concatenatedParameters, ref int index)
        {
            // Fields that the chosen layout does not carry keep their defaults. For example, a "3"
            // string leaves CloudCommand and both byte arrays null.
            var data = new HeartbeatResponseData();
            var dataVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
            switch (dataVersion)
            {
                // Layout 1 fills PackageLink and leaves PackageVersion null, mirroring
                // NormalizeV1.
                case "1":
                    data.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageLink = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageHash = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageSize = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.UpdateHoldUntil = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    break;
                case "2":
                    data.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageHash = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageSize = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.UpdateHoldUntil = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    break;
                case "3":
                    data.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageHash = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageSize = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.UpdateHoldUntil = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageState = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    break;
                case "4":
                    data.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageHash = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageSize = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.UpdateHoldUntil = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageState = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.CloudCommand = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    break;
                case "5":
                    data.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageHash = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.PackageSize = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.UpdateHoldUntil = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    data.PackageState = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    data.CloudCommand = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    data.FriendRegisterReferenceXml = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index);
                    data.FriendRegisterAttachmentXml = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index);
                    break;
                // Unlike Normalize, which falls back to layout 5, reading throws on a tag outside
                // "1" to "5". This means a newer layout cannot be read by code that lacks a case
                // for it.
                default: throw new Exception("Illegal data version");
            }
            return data;
        }
    }
}
