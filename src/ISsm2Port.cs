namespace ZendeRio
{
    /// <summary>
    /// The abstraction between the SSM-2 protocol code and a transport.
    /// </summary>
    public interface ISsm2Port
    {
        /// <summary>Discards any queued/buffered data in the underlying transport.</summary>
        void ClearBuffers();

        /// <summary>Writes one frame, addressed to <paramref name="txId"/>.</summary>
        /// <param name="txId">The request's address.</param>
        /// <param name="payload">The frame data to send.</param>
        /// <param name="timeoutMs">Bounds the write.</param>
        void Write(uint txId, byte[] payload, uint timeoutMs);

        /// <summary>
        /// Reads one reply, addressed from <paramref name="rxId"/>.
        /// </summary>
        /// <param name="rxId">The reply's address.</param>
        /// <param name="timeoutMs">Bounds the read.</param>
        byte[] Read(uint rxId, uint timeoutMs);
    }
}
