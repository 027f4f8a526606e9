/*
 * Describes an NPC type by numeric id and two names, and writes it into a ByteBuilder.
 */
using System;

namespace Server.NPCs
{
    public interface INPCTypeSettings
    {
        ushort Type { get; }
        string KeyName { get; }
        string PrintName { get; }
        void WriteTo(Welremex.ByteBuilder b);
    }
}
