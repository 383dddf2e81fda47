/*
 * PacketModel builds one protobuf-net type model for the Packet hierarchy in its static
 * constructor and shares it across all serialization. The schema text is taken from the runtime
 * model before that model is compiled.
 */
using ProtoBuf.Meta;

namespace Tacho.CardReader.Remoting.Protocol
{
	public static class PacketModel
	{
		private static readonly TypeModel _model;
		private static readonly string _schema;

		static PacketModel() 
		{
			var typeModel = TypeModel.Create();
			// With implicit zero defaults off, zero values such as CompanyId 0 or
			// ConnectError.Success are written rather than skipped.
			typeModel.UseImplicitZeroDefaults = false;
			typeModel.Add(typeof(Packet), true);
			_schema = typeModel.GetSchema(typeof(Packet));
			_model = typeModel.Compile();
		}

		public static byte[] Serialize(Packet packet)
		{
			using (var stream = new System.IO.MemoryStream())
			{
				_model.Serialize(stream, packet);
				return stream.ToArray();
			}
		}

		public static void Serialize(System.IO.Stream stream, Packet packet)
		{
			_model.Serialize(stream, packet);
		}

		public static Packet Deserialize(System.IO.Stream stream)
		{
			return (Packet)_model.Deserialize(stream, null, typeof(Packet));
		}

		public static Packet Deserialize(byte[] data)
		{
			using (var stream = new System.IO.MemoryStream(data, false))
			{
				return Deserialize(stream);
			}
		}

		public static string GetSchema()
		{
			return _schema;
		}

		public static string ToSchemaString()
		{
			return string.Format("{0}: {1}, {2}: {3}", "_model", _model, "_schema", _schema);
		}
	}
}
