namespace Sage.LinkedSourceCodeFiles.LS1.ServiceHost
{
	/// <summary>
	/// Summary description for CryptoConstants.
	/// </summary>
	internal static class CryptoConstants
	{
		/// <summary>
		/// IV for encryption/decryption of routing catalogs
		/// </summary>
		public static byte[] IV
		{
			get
			{
				// A new array on every read, so a caller that changes its copy does not change
				// what later callers get.
				return new byte[] {
									  0x00, 0x00, 0x00, 0x00, 0x00,
									  0x00, 0x00, 0x00
								  };
			}
		}

		/// <summary>
		/// Key for encryption/decryption of routing catalogs
		/// </summary>
		public static byte[] Key
		{
			get
			{
				byte[] data = new byte[] {	
											 0x00, 0x00, 0x00, 0x00, 0x00,
											 0x00, 0x00, 0x00 };

				// workaround for wraparound errors in multiplication
				for( int i = 1; i < data.Length; i++ )
				{
					// A product of two bytes fits in an int, and % 127 keeps the result under 127,
					// so the byte cast never truncates. Each byte uses the already updated
					// previous one. data[0] is done after the loop, so it uses the final data[7].
					data[i] = (byte) ( ( data[i] * data[i-1] ) % 127 );
				}

				// workaround for wraparound errors in multiplication
				data[0] = (byte) ( ( data[0] * data[7] ) % 127 );

				return data;
			}
		}
	}
}
