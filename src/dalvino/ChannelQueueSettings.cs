namespace dalvino
{
	/// <summary>
	/// Process-wide switches of the channel queues.
	/// </summary>
	internal static class ChannelQueueSettings
	{
		/// <summary>
		/// EnableDisposeGuardsInManyProducersSingleConsumerCollection (off by default).
		/// </summary>
		public static bool EnableDisposeGuards { get; set; }

		/// <summary>
		/// Drain a cancelled processing loop instead of ending it (off by default).
		/// </summary>
		public static bool DrainOnCancel { get; set; }
	}
}
