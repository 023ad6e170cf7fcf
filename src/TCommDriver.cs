using System;
using System.Collections.Generic;

namespace VelneLin
{
    public class TCommDriver
    {
		#region CAN
		/// <summary>
		/// Shared signature for received, sent and logged CAN frames; sent frames always carry
		/// Error 0, while received frames pass the caller's error byte through.
		/// </summary>
		public delegate void ReceivedCANframeEventHandler(UInt32 CobID, bool Extended, byte Len, byte[] Data, byte Error);

		/// <summary>
		/// Holds the combined handler list, which is null while no one is subscribed; that is why
		/// the raise methods use ?.Invoke.
		/// </summary>
		private ReceivedCANframeEventHandler receivedCANframeEvent;
		public event ReceivedCANframeEventHandler OnReceivedCANframe
		{
			add
			{
				ReceivedCANframeEventHandler oldReceivedCANframe, newReceivedCANframe;
				// Lock-free subscribe: Combine builds a new delegate from a snapshot of the field,
				// and CompareExchange stores it only if the field still equals that snapshot. If
				// another thread changed the field in between, the loop retries with the fresh
				// value, so no concurrent add is overwritten. Combine(null, value) simply yields
				// value.
				do {
					oldReceivedCANframe = receivedCANframeEvent;
					newReceivedCANframe = (ReceivedCANframeEventHandler)Delegate.Combine(oldReceivedCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref receivedCANframeEvent, newReceivedCANframe, oldReceivedCANframe) != oldReceivedCANframe);
			}
			remove
			{
				ReceivedCANframeEventHandler oldReceivedCANframe, newReceivedCANframe;
				do {
					oldReceivedCANframe = receivedCANframeEvent;
					// Remove drops the last matching occurrence of value. Removing the only
					// handler yields null, and removing an absent handler returns the list
					// unchanged, so the exchange still succeeds.
					newReceivedCANframe = (ReceivedCANframeEventHandler)Delegate.Remove(oldReceivedCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref receivedCANframeEvent, newReceivedCANframe, oldReceivedCANframe) != oldReceivedCANframe);
			}
		}

		private ReceivedCANframeEventHandler sentCANframeEvent;
		public event ReceivedCANframeEventHandler OnSentCANframe
		{
			add
			{
				ReceivedCANframeEventHandler oldSentCANframe, newSentCANframe;
				do {
					oldSentCANframe = sentCANframeEvent;
					newSentCANframe = (ReceivedCANframeEventHandler)Delegate.Combine(oldSentCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref sentCANframeEvent, newSentCANframe, oldSentCANframe) != oldSentCANframe);
			}
			remove
			{
				ReceivedCANframeEventHandler oldSentCANframe, newSentCANframe;
				do {
					oldSentCANframe = sentCANframeEvent;
					newSentCANframe = (ReceivedCANframeEventHandler)Delegate.Remove(oldSentCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref sentCANframeEvent, newSentCANframe, oldSentCANframe) != oldSentCANframe);
			}
		}

		/// <summary>
		/// Receives every CAN frame in both directions, raised before the direction-specific event.
		/// </summary>
		private ReceivedCANframeEventHandler logCANframeEvent;
		public event ReceivedCANframeEventHandler OnLogCANframe
		{
			add
			{
				ReceivedCANframeEventHandler oldLogCANframe, newLogCANframe;
				do {
					oldLogCANframe = logCANframeEvent;
					newLogCANframe = (ReceivedCANframeEventHandler)Delegate.Combine(oldLogCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref logCANframeEvent, newLogCANframe, oldLogCANframe) != oldLogCANframe);
			}
			remove
			{
				ReceivedCANframeEventHandler oldLogCANframe, newLogCANframe;
				do {
					oldLogCANframe = logCANframeEvent;
					newLogCANframe = (ReceivedCANframeEventHandler)Delegate.Remove(oldLogCANframe, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref logCANframeEvent, newLogCANframe, oldLogCANframe) != oldLogCANframe);
			}
		}

		/// <summary>
		/// The base returns false, so a driver type that does not override this reports every write
		/// as not sent.
		/// </summary>
		public virtual bool CanWrite(uint CobID, bool Extended, int Len, byte[] Data) { return false; }

		/// <summary>
		/// Len arrives here as a byte, although CanWrite takes it as an int.
		/// </summary>
		protected void Raise_OnSentCANframeEvent(UInt32 CobID, bool Extended, byte Len, byte[] Data)
		{
			// Log handlers run first, so a logger sees the frame before the sent handlers do. An
			// exception thrown by a log handler stops the sent event from firing.
			logCANframeEvent?.Invoke(CobID, Extended, Len, Data, 0);

			sentCANframeEvent?.Invoke(CobID, Extended, Len, Data, 0);
		}

		/// <summary>
		/// Same order as the sent path, with the error byte forwarded unchanged to both events.
		/// </summary>
		protected void Raise_OnReceivedCANframeEvent(UInt32 CobID, bool Extended, byte Len, byte[] Data, byte Error)
		{
			logCANframeEvent?.Invoke(CobID, Extended, Len, Data, Error);

			receivedCANframeEvent?.Invoke(CobID, Extended, Len, Data, Error);
		}
		#endregion

		#region is_communication_open
		/// <summary>
		/// The base reports the link as closed; overriding types decide what open means.
		/// </summary>
		public virtual bool IsCommunicationOpen() { return false; }
		#endregion

		#region COM
		/// <summary>
		/// COM frames carry only raw bytes, and unlike CAN there is no combined log event for them.
		/// </summary>
		public delegate void ReceivedCOMframeEventHandler(byte[] data);

		private ReceivedCOMframeEventHandler receivedCOMframeEvent;
		public event ReceivedCOMframeEventHandler OnReceivedCOMframe
		{
			add
			{
				ReceivedCOMframeEventHandler oldReceivedCOMframeEvent, newReceivedCOMframeEvent;
				do
				{
					oldReceivedCOMframeEvent = receivedCOMframeEvent;
					// Same compare-and-swap pattern as the CAN events; an empty invocation list
					// after Remove stores null.
					newReceivedCOMframeEvent = (ReceivedCOMframeEventHandler)Delegate.Combine(oldReceivedCOMframeEvent, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref receivedCOMframeEvent, newReceivedCOMframeEvent, oldReceivedCOMframeEvent) != oldReceivedCOMframeEvent);
			}
			remove
			{
				ReceivedCOMframeEventHandler oldReceivedCOMframeEvent, newReceivedCOMframeEvent;
				do
				{
					oldReceivedCOMframeEvent = receivedCOMframeEvent;
					newReceivedCOMframeEvent = (ReceivedCOMframeEventHandler)Delegate.Remove(oldReceivedCOMframeEvent, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref receivedCOMframeEvent, newReceivedCOMframeEvent, oldReceivedCOMframeEvent) != oldReceivedCOMframeEvent);
			}
		}

		private ReceivedCOMframeEventHandler sentCOMframeEvent;
		public event ReceivedCOMframeEventHandler OnSentCOMframe
		{
			add
			{
				ReceivedCOMframeEventHandler oldSentCOMframeEvent, newSentCOMframeEvent;
				do
				{
					oldSentCOMframeEvent = sentCOMframeEvent;
					newSentCOMframeEvent = (ReceivedCOMframeEventHandler)Delegate.Combine(oldSentCOMframeEvent, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref sentCOMframeEvent, newSentCOMframeEvent, oldSentCOMframeEvent) != oldSentCOMframeEvent);
			}
			remove
			{
				ReceivedCOMframeEventHandler oldSentCOMframeEvent, newSentCOMframeEvent;
				do
				{
					oldSentCOMframeEvent = sentCOMframeEvent;
					newSentCOMframeEvent = (ReceivedCOMframeEventHandler)Delegate.Remove(oldSentCOMframeEvent, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref sentCOMframeEvent, newSentCOMframeEvent, oldSentCOMframeEvent) != oldSentCOMframeEvent);
			}
		}

		/// <summary>
		/// The base refuses every write by returning false.
		/// </summary>
		public virtual bool ComWrite(byte[] data) { return false; }

		/// <summary>
		/// Returns an empty array rather than null, so callers can check Length without a null
		/// test.
		/// </summary>
		public virtual byte[] ComRead() { return new byte[0]; }

		/// <summary>
		/// Handlers receive the same array reference the caller passes in, so any change a handler
		/// makes is visible to the caller and to later handlers.
		/// </summary>
		protected void Raise_OnSentCOMframeEvent(byte[] data)
		{
			sentCOMframeEvent?.Invoke(data);
		}

		protected void Raise_OnReceivedCOMframeEvent(byte[] data)
		{
			// Subscribers run synchronously on the calling thread, in subscription order, before
			// this method returns.
			receivedCOMframeEvent?.Invoke(data);
		}
		#endregion
	}
}
