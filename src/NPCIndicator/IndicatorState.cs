/*
 * Describes one NPC indicator: a data value (an icon index for icon indicators), how long to show
 * it, a strike-through flag, a green-color flag, and its kind. WriteTo writes Data, then the time,
 * then a flag byte, which is the same order the reader constructor reads them. The kind is not
 * written, so the reader constructor takes it as an argument from the caller.
 */
namespace Shared
{
    public struct IndicatorState
    {
        public ushort Data;
        public float TimeToShowIndicator;
        public bool StrikeThrough;
        public bool GreenColor;
        public NPCIndicatorType IndicatorType;

        public const byte PacketUseNPCID  = 0;
        public const byte PacketUseLocation = 1;


        public IndicatorState(float timeToShow, ushort iconType = 0, bool striked = false, bool green = true)
        {
            Data = iconType;
            TimeToShowIndicator = timeToShow;
            StrikeThrough = striked;
            GreenColor = green;
            IndicatorType = NPCIndicatorType.Icon;
        }

        public IndicatorState(float timeToShow, string iconType = "missingerror", bool striked = false, bool green = true)
        {
            // The icon name is resolved through ItemTypes.IndexLookup, and the index is written
            // directly into Data.
            ItemTypes.IndexLookup.TryGetIndex(iconType, out this.Data);
            TimeToShowIndicator = timeToShow;
            StrikeThrough = striked;
            GreenColor = green;
            IndicatorType = NPCIndicatorType.Icon;
        }

        public IndicatorState(float timeToShow, NPCIndicatorType type)
        {
            IndicatorType = type;
            TimeToShowIndicator = timeToShow;
            StrikeThrough = false;
            GreenColor = true;
            Data = 0;
        }

        public IndicatorState(NPCIndicatorType type, Welremex.ByteReader reader)
        {
            IndicatorType = type;
            Data = reader.ReadU16();
            TimeToShowIndicator = reader.ReadF32();
            // Bit 0 is strike-through and bit 1 is green; the other bits are ignored.
            byte bitFlags = reader.ReadU8();
            StrikeThrough = (bitFlags & 1) != 0;
            GreenColor = (bitFlags & 2) != 0;
        }

        public void WriteTo(Welremex.ByteBuilder b)
        {
            b.Write(Data);
            b.Write(TimeToShowIndicator);
            // Example: not struck and green gives 0 + 2 = 2.
            b.Write((byte)((StrikeThrough ? 1 : 0) + (GreenColor ? 2 : 0)));
        }
    }
}
