using JsonFx;


namespace Ixtarex.Engine
{
    // Make sure an application can replace this at will (useful for cheat planting and checking)
    public abstract class FastChecksumBaseComponent : Component
    {
        /// <summary>
        /// Per-frame checksum; subclasses also keep a store of saved frames keyed by frame id.
        /// </summary>
        public abstract int Calculate();

        public abstract void SaveFrame( int frameId, JsonValue value );
        public abstract JsonValue GetFrame( int frameId );
        public abstract void RemoveFrame( int frameId );
        public abstract void ClearFrames();

        public FastChecksumBaseComponent()
        {
            // Checksumming starts disabled and must be turned on explicitly.
            EnableChecksum = false;
        }

        
        public bool EnableChecksum { get; set; }
     }
     
}
