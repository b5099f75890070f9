/*
 * Base class for subpackage payloads, plus a factory that maps a subpackage type to its body class
 * with the number already set; types it does not know get a plain base body. AcknowledgeOk builds
 * the reply subpackage that confirms another one by number.
 */
namespace QuariRo.Jupiter.Protocol
{
	public class SubpackageBody
	{
		protected SubpackageBody()
		{
			
		}

		public static SubpackageBody Create(SubPackageType packageType, byte number)
		{
			switch (packageType)
			{
				case SubPackageType.Message:
					return new MessageBody() { Number = number };

				case SubPackageType.AcknowledgeOk:
					return new AcknowledgeOk() { Number = number };
				
				case SubPackageType.Ping:
					return new Common.Protocol.Ping() { Number = number };
				
				case SubPackageType.Test:
					return new Common.Protocol.Autotest() { Number = number };

				case SubPackageType.DateTimeRequest:
					return new DateTimeRequest() { Number = number };

				case SubPackageType.DateTimeResponce:
					return new DateTimeResponce() { Number = number };

				case SubPackageType.Command:
					return new Common.Protocol.Command() { Number = number };
				
				default:
					return new SubpackageBody();
			}
		}

		public byte Number { get; set; }

		public byte[] Body { get; set; }

		/// <summary>
		/// Returns the stored raw bytes, or an empty array when none are set, so callers never get
		/// null.
		/// </summary>
		public byte[] Encode()
		{
			if(Body != null)
			{
				return Body;
			}

			return new byte[0];
		}
	}

	public class AcknowledgeOk : SubpackageBody
	{
		public override string ToString()
		{
			// x4 pads the byte to four hex digits, so 5 prints as "0005".
			return string.Format("Квитанция Ок на № {0:x4}", Number);
		}

		/// <summary>
		/// The reply carries the acknowledged subpackage's number and an empty body, and its Size
		/// is 1.
		/// </summary>
		public static Subpackage CreateAck(Subpackage atSubpackage)
		{
			AcknowledgeOk okBody = new AcknowledgeOk();
			
			okBody.Number = atSubpackage.Number;
			okBody.Body = new byte[0];

			return new Subpackage
					   {
						   Number = atSubpackage.Number, 
                           Size = 1,
						   PackageType = SubPackageType.AcknowledgeOk,
						   Body = okBody
					   };
		}
	}
}
