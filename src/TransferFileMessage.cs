/*
 * Serializable progress record for a file transfer. Current and Count give the position within the
 * batch, and IsFinal marks the last message. Members use default names, so keys match the property
 * names.
 */
using System.Runtime.Serialization;

namespace QUASAREL.Core
{
	/// <summary>
	/// Класс сообщения для взаимодействия с WebSocket клиента
	/// </summary>
	[DataContract]
	public class TransferFileMessage
	{
		[DataMember]
		public bool IsSuccess { get; set; }
		[DataMember]
		public int Current { get; set; }
		[DataMember]
		public int Count { get; set; }
		[DataMember]
		public bool IsFinal { get; set; }
		[DataMember]
		public string CurrentSection { get; set; }
		[DataMember]
		public bool IsUploading { get; set; }
	}
}
