using System.Security.Cryptography;
using UnityEngine;
using KerbTac.Recorder.Bda;

namespace KerbTac.Recorder
{
    internal struct PartStateChange
    {
        public string PartName;
        public string PartId;
        public int EngineIndex;
        public bool State;
    }
    /// <summary>
    /// Idle is the default value of an unset field of this type.
    /// </summary>
    internal enum RecorderState { Idle, Armed, Recording, Finalizing, Error }
}
