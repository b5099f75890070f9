/*
 * Self-test subpackage body; prints its number as two hex digits.
 */
using QuariRo.Jupiter.Protocol;

namespace QuariRo.Jupiter.Common.Protocol
{
	public class Autotest : SubpackageBody
	{
		public override string ToString()
		{
			return string.Format("Автотест № {0:x2}", Number);
		}
	}
}
