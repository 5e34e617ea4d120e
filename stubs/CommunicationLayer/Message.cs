// Stand-in for the outside message transport (VelveMex.CommunicationLayer): the message and the
// shared enums. The original library cannot be had here; this is written from its callers.
using System;

namespace VelveMex.CommunicationLayer
{
	public enum MessageTypes
	{
		Command = 1,
		Document = 2,
		Event = 3,
		Error = 4
	}

	public enum UserRole
	{
		Player = 0,
		Guest = 1,
		Admin = 2
	}

	/// <summary>Reason sent back to a client whose connection is answered.</summary>
	public enum CommProtocolStatusCodes
	{
		OK = 0,
		TrialLimit = 1
	}

	public interface IMessage
	{
		Guid MessageId { get; }
		Guid CorrelationId { get; set; }
		Guid SenderId { get; set; }
		Guid DestinationId { get; set; }
		Guid ContainerId { get; set; }
		MessageTypes MessageType { get; }
		int Code { get; }
		string Body { get; set; }
		IMessage Clone();
	}

	/// <summary>One message of the transport; every new message (and every clone) gets its own MessageId.</summary>
	public class Message : IMessage
	{
		Guid messageId;
		MessageTypes messageType;
		int code;
		string body = "";

		public Message(MessageTypes messageType, int code)
			: this(Guid.NewGuid(), messageType, code)
		{
		}

		internal Message(Guid messageId, MessageTypes messageType, int code)
		{
			this.messageId = messageId;
			this.messageType = messageType;
			this.code = code;
		}

		public Guid MessageId { get { return messageId; } }
		public Guid CorrelationId { get; set; }
		public Guid SenderId { get; set; }
		public Guid DestinationId { get; set; }
		public Guid ContainerId { get; set; }
		public MessageTypes MessageType { get { return messageType; } }
		public int Code { get { return code; } }
		public string Body { get { return body; } set { body = value ?? ""; } }

		public IMessage Clone()
		{
			Message copy = new Message(messageType, code);
			copy.CorrelationId = CorrelationId;
			copy.SenderId = SenderId;
			copy.DestinationId = DestinationId;
			copy.ContainerId = ContainerId;
			copy.Body = body;
			return copy;
		}
	}
}
