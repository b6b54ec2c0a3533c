/*
 * Defines the capsule kinds and a mailbox contract: list, read, write and delete named byte blobs
 * inside named boxes, with a label and an error text.
 */
using System.Collections.Generic;
using Buddies.Core;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Net
{
    public enum CapsuleKind
    {
        /// <summary>
        /// None is the first member, so it is the default value (zero) of any unset CapsuleKind.
        /// </summary>
        None,
        Ticket,
        Stasis,
        WebCode,
        PbSeed,
        PbStasis,
    }

    public interface IMailbox
    {
        string Label { get; }
        List<string> List(string box);
        byte[] Read(string box, string name);
        bool Write(string box, string name, byte[] data);
        bool Delete(string box, string name);
        string Error { get; }
    }
}
