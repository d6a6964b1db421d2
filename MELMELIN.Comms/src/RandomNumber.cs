using System;
using System.Security.Cryptography;

namespace MELMELIN.Comms
{
	// Random values and modular arithmetic for the key exchange and the AES packet padding
	internal class RandomNumber
	{
		// Miller-Rabin bases that decide primality for every 64-bit value
		private static readonly UInt64[] PrimeTestBases = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };

		internal byte GetRNDbyte()
		{
			return (byte)RandomNumberGenerator.GetInt32(256);
		}

		// A random prime: below 2^32 when limit32bit is set, else with the top bit of 64 set
		internal UInt64 GeneratePrime(bool limit32bit)
		{
			while (true)
			{
				UInt64 candidate = GenerateRandomNumber();
				if (limit32bit)
				{
					candidate = (candidate & 0xFFFFFFFF) | 0x80000000;
				}
				else
				{
					candidate |= 0x8000000000000000;
				}
				candidate |= 1;
				if (IsPrime(candidate))
				{
					return candidate;
				}
			}
		}

		internal UInt64 GenerateRandomNumber()
		{
			byte[] bytes = RandomNumberGenerator.GetBytes(8);
			return BitConverter.ToUInt64(bytes, 0);
		}

		// x to the power y modulo n, with 128-bit intermediate products
		internal UInt64 XpowYmodN(UInt64 x, UInt64 y, UInt64 n)
		{
			UInt128 result = 1;
			UInt128 b = x % n;
			while (y > 0)
			{
				if ((y & 1) == 1)
				{
					result = (result * b) % n;
				}
				b = (b * b) % n;
				y >>= 1;
			}
			return (UInt64)(result % n);
		}

		private bool IsPrime(UInt64 n)
		{
			if (n < 2)
			{
				return false;
			}
			foreach (UInt64 p in PrimeTestBases)
			{
				if (n % p == 0)
				{
					return n == p;
				}
			}
			UInt64 d = n - 1;
			int s = 0;
			while ((d & 1) == 0)
			{
				d >>= 1;
				s++;
			}
			foreach (UInt64 a in PrimeTestBases)
			{
				UInt64 x = XpowYmodN(a, d, n);
				if (x == 1 || x == n - 1)
				{
					continue;
				}
				bool composite = true;
				for (int r = 1; r < s; r++)
				{
					x = (UInt64)(((UInt128)x * x) % n);
					if (x == n - 1)
					{
						composite = false;
						break;
					}
				}
				if (composite)
				{
					return false;
				}
			}
			return true;
		}
	}
}
