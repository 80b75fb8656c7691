/*
 * Checks whether a file carries a valid Authenticode-style signature, and on any failure starts a
 * delayed reaction in the background. B loads the file into memory and hands it to PeImageReader,
 * which locates the certificate table and computes the image hash. The nested Vtkdtjmxy7 types
 * parse that table, and VerifySignerInfo checks the signed attributes, the RSA signature, the
 * expected certificate and its chain. If B ends without verifying, it queues ReportFailure on the
 * thread pool, whatever the reason. Every literal used in a comparison or reflection lookup comes
 * from DecodeString.
 */
using DentalConfigControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DentalHelperLib
{
	public partial class IProcessor : IIProcessor, IDisposable
	{
		private static partial class A
		{
			/// <summary>
			/// Returns null if the file is missing or cannot be read, false if it is unsigned,
			/// malformed, mismatched or throws during checking, and true only when the whole chain
			/// of checks passes. The outer finally looks only at verified, so every null or false
			/// result, including a missing file, also queues ReportFailure.
			/// </summary>
			internal static bool? B(string filePath)
			{
				bool verified = false;
				try
				{
					MemoryStream memoryStream = null;
					try
					{
						try
						{
							if (!File.Exists(filePath))
							{
								return null;
							}
							// The handle comes from IProcessor.ABH with fixed arguments, plus an
							// extra flag value only when the path ends in ".exe" in any letter
							// case. The whole file is copied into memory so the handle is released
							// before parsing starts.
							using (FileStream fileStream = new FileStream(IProcessor.ABH(filePath, 2147483648u, 3u, new UIntPtr(filePath.ToLowerInvariant().EndsWith(".exe") ? 4008636142u : 0u), 3u, 0u, IntPtr.Zero), FileAccess.Read))
							{
								byte[] fileBytes = new byte[fileStream.Length];
								fileStream.Read(fileBytes, 0, fileBytes.Length);
								memoryStream = new MemoryStream(fileBytes);
							}
						}
						catch
						{
							return null;
						}
						PeImageReader reader = new PeImageReader(memoryStream);
						byte[] certificateData = reader.ReadCertificateTable();
						if (certificateData == null)
						{
							reader.Close();
							return false;
						}
						// The certificate data must parse as a content structure whose type equals
						// a decoded constant, and its inner signed content must match a second
						// decoded constant. Any mismatch closes the reader and returns false.
						Vtkdtjmxy7.Saoa2.Xmipq8 contentInfo = new Vtkdtjmxy7.Saoa2.Xmipq8(certificateData);
						string expectedContentType = DecodeString("", 23783);
						if (contentInfo.Agogx != expectedContentType)
						{
							reader.Close();
							return false;
						}
						string expectedInnerContentType = DecodeString("", 11927);
						Vtkdtjmxy7.Saoa2.Wxwoqfv signedData = new Vtkdtjmxy7.Saoa2.Wxwoqfv(contentInfo.Vcetvv);
						if (signedData.Rurlxf.Agogx != expectedInnerContentType)
						{
							reader.Close();
							return false;
						}
						List<Vtkdtjmxy7.Xxqhvpp6> certificates = signedData.Uwpfyblk0;
						Vtkdtjmxy7.Xsojz7 content = signedData.Rurlxf.Vcetvv;
						Vtkdtjmxy7.Xsojz7 digestNode = content[0][1][1];
						HashAlgorithm hashAlgorithm = null;
						byte[] imageHash;
						// Chooses the hash from the value read from the digest node: 32 gives
						// SHA-256, 48 SHA-384 and 64 SHA-512, the byte sizes of those digests. A
						// value of 20, or any other value, is rejected.
						switch (digestNode.Sgwzzh)
						{
						case 32:
							hashAlgorithm = SHA256.Create();
							imageHash = reader.ComputeImageHash(hashAlgorithm);
							break;
						case 48:
							hashAlgorithm = SHA384.Create();
							imageHash = reader.ComputeImageHash(hashAlgorithm);
							break;
						case 64:
							hashAlgorithm = SHA512.Create();
							imageHash = reader.ComputeImageHash(hashAlgorithm);
							break;
						case 20:
							return false;
						default:
							reader.Close();
							return false;
						}
						reader.Close();
						// The digest stored in the signed content must equal the hash of the
						// image, or the file fails.
						if (!digestNode.Pzllxvss9(imageHash))
						{
							hashAlgorithm?.Dispose();
							return false;
						}
						byte[] contentBytes = content[0].Uprucrray0;
						// Initialize lets the same algorithm object be reused after
						// ComputeImageHash finished it with TransformFinalBlock. The signed
						// content bytes are then hashed for the signer check.
						hashAlgorithm.Initialize();
						byte[] contentHash = hashAlgorithm.ComputeHash(contentBytes);
						bool signerVerified = VerifySignerInfo(signedData, contentHash, hashAlgorithm, certificates);
						hashAlgorithm?.Dispose();
						if (signerVerified)
						{
							verified = true;
							return true;
						}
						return false;
					}
					catch
					{
						return false;
					}
					finally
					{
						if (memoryStream != null)
						{
							memoryStream.Dispose();
							memoryStream = null;
						}
					}
				}
				finally
				{
					if (!verified)
					{
						try
						{
							// Runs on the thread pool so that B returns without waiting on the
							// reaction. A failure to queue the work is swallowed.
							ThreadPool.QueueUserWorkItem(delegate
							{
								ReportFailure(filePath);
							});
						}
						catch
						{
						}
					}
				}
			}

			/// <summary>
			/// Searches the loaded assemblies for one with a decoded name and then looks up a type
			/// inside it. On that type it sets a public static bool property to true, or a field of
			/// another decoded name if the property is absent. It then queues a call to a public
			/// static method taking (Exception, bool). Separately, it always queues a second work
			/// item that calls an Environment method with exitCode. Every lookup sits in its own
			/// empty catch, so a missing piece only skips that step.
			/// </summary>
			private static void ReportFailure(string filePath)
			{
				try
				{
					int reportDelay = 73471;
					int exitDelay = 157113;
					int exitCode = -6143;
					foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
					{
						try
						{
							if (assembly.GetName().Name == DecodeString("", 24614))
							{
								Type type = assembly.GetType(DecodeString("", 21551));
								if (type != (Type)null)
								{
									try
									{
										System.Reflection.PropertyInfo property = type.GetProperty(DecodeString("", 21621), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
										if (property != (System.Reflection.PropertyInfo)null)
										{
											property.SetValue(null, true);
										}
										else
										{
											System.Reflection.FieldInfo field = type.GetField(DecodeString("", 2480), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
											if (field != (System.Reflection.FieldInfo)null)
											{
												field.SetValue(null, true);
											}
										}
									}
									catch
									{
									}
									try
									{
										System.Reflection.MethodInfo method = type.GetMethod(DecodeString("", 23311), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new Type[2]
										{
											typeof(Exception),
											typeof(bool)
										}, null);
										if (method != (System.Reflection.MethodInfo)null)
										{
											string message = DecodeString("", 25271) + filePath;
											string exceptionTypeName = DecodeString("", 17896);
											ThreadPool.QueueUserWorkItem(delegate
											{
												// Before the report, passes reportDelay to a Thread
												// method that takes an int and is looked up by a
												// decoded name. It then builds an exception of a
												// decoded type name from the assembly that defines
												// Environment, using the message plus the file path,
												// and passes it to the found method with false.
												typeof(Thread).GetMethod(DecodeString("", 21504), new Type[1]
												{
													typeof(int)
												}).Invoke(Thread.CurrentThread, new object[1]
												{
													reportDelay
												});
												object exception = typeof(Environment).Assembly.CreateInstance(exceptionTypeName, false, System.Reflection.BindingFlags.Default, null, new object[1]
												{
													message
												}, null, null);
												method.Invoke(null, new object[2]
												{
													exception,
													false
												});
											});
										}
									}
									catch
									{
									}
								}
							}
						}
						catch
						{
						}
					}
					ThreadPool.QueueUserWorkItem(delegate
					{
						// This item runs whether or not the reporting assembly was found. It first
						// passes exitDelay to a Thread method that takes an int, then passes
						// exitCode to an Environment method that takes an int. Both methods are
						// looked up by decoded names.
						typeof(Thread).GetMethod(DecodeString("", 11346), new Type[1]
						{
							typeof(int)
						}).Invoke(Thread.CurrentThread, new object[1]
						{
							exitDelay
						});
						typeof(Environment).GetMethod(DecodeString("", 12552), new Type[1]
						{
							typeof(int)
						}).Invoke(Thread.CurrentThread, new object[1]
						{
							exitCode
						});
					});
				}
				catch
				{
				}
			}

			/// <summary>
			/// The issuer must match exactly, and the serial bytes must match in reverse order. For
			/// example, a serial of {01,02,03} matches a certificate serial of {03,02,01}, but a
			/// serial of a different length never matches.
			/// </summary>
			private static bool MatchesIssuerAndSerial(string issuer, byte[] serialNumber, Vtkdtjmxy7.Xxqhvpp6 certificate)
			{
				if (issuer != certificate.Dbyeejp9)
				{
					return false;
				}
				byte[] certificateSerial = certificate.Kbithqdm;
				if (serialNumber.Length != certificateSerial.Length)
				{
					return false;
				}
				int index = serialNumber.Length;
				for (int i = 0; i < serialNumber.Length; i++)
				{
					if (serialNumber[i] != certificateSerial[--index])
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Keeps the first content-type attribute and the first message-digest attribute found
			/// among the signed attributes. The content type must equal a decoded constant, and the
			/// digest must equal contentHash. Only then are the certificates checked.
			/// </summary>
			private static bool VerifySignerInfo(Vtkdtjmxy7.Saoa2.Wxwoqfv signedData, byte[] contentHash, HashAlgorithm hashAlgorithm, List<Vtkdtjmxy7.Xxqhvpp6> certificates)
			{
				string expectedSubject = DecodeString("", 17045);
				string expectedThumbprint = DecodeString("", 3650);
				string expectedIssuer = DecodeString("", 25309);
				string contentType = null;
				Vtkdtjmxy7.Xsojz7 messageDigest = null;
				for (int i = 0; i < signedData.Xptainxe9.Aoxnuj.Count; i++)
				{
					Vtkdtjmxy7.Xsojz7 attribute = (Vtkdtjmxy7.Xsojz7)signedData.Xptainxe9.Aoxnuj[i];
					string attributeType = Vtkdtjmxy7.Yjlvgmgvq.Dubud6(attribute[0]);
					if (attributeType == DecodeString("", 21906))
					{
						if (string.IsNullOrEmpty(contentType))
						{
							contentType = Vtkdtjmxy7.Yjlvgmgvq.Dubud6(attribute[1][0]);
						}
					}
					else if (attributeType == DecodeString("", 8740) && messageDigest == null)
					{
						messageDigest = attribute[1][0];
					}
				}
				string expectedContentType = DecodeString("", 5406);
				if (contentType != expectedContentType)
				{
					return false;
				}
				if (messageDigest == null)
				{
					return false;
				}
				if (!messageDigest.Pzllxvss9(contentHash))
				{
					return false;
				}
				// The OID comes from the algorithm's type name with "+Implementation" replaced by
				// "Managed", mapped through CryptoConfig.
				string hashOid = CryptoConfig.MapNameToOID(hashAlgorithm.ToString().Replace("+Implementation", "Managed"));
				// The signed attributes are re-encoded under tag 49, the DER SET tag, because the
				// signature covers that encoding and not the implicit tag stored in the signer
				// info.
				Vtkdtjmxy7.Xsojz7 attributeSet = new Vtkdtjmxy7.Xsojz7((byte)49);
				foreach (Vtkdtjmxy7.Xsojz7 item in signedData.Xptainxe9.Aoxnuj)
				{
					attributeSet.Dltlge(item);
				}
				hashAlgorithm.Initialize();
				byte[] attributesHash = hashAlgorithm.ComputeHash(attributeSet.Tnvyrhp());
				byte[] signature = signedData.Xptainxe9.Clbnj;
				string issuer = signedData.Xptainxe9.Blksca;
				byte[] serialNumber = signedData.Xptainxe9.Wupjjkozm3;
				foreach (Vtkdtjmxy7.Xxqhvpp6 certificate in certificates)
				{
					byte[] thumbprint = certificate.Zces2;
					// An empty expected subject, issuer or thumbprint turns that filter off. When
					// set, the thumbprint is compared with the certificate's thumbprint as
					// uppercase hex without dashes, so the bytes {0xAB,0x01} become "AB01".
					if (!(string.IsNullOrWhiteSpace(expectedSubject) || string.Equals(certificate.Apywhh, expectedSubject)))
					{
						continue;
					}
					if (string.IsNullOrWhiteSpace(expectedIssuer) || string.Equals(certificate.Dbyeejp9, expectedIssuer))
					{
						bool matches = false;
						if (string.IsNullOrWhiteSpace(expectedThumbprint))
						{
							if (MatchesIssuerAndSerial(issuer, serialNumber, certificate))
							{
								matches = true;
							}
						}
						else
						{
							string thumbprintText = BitConverter.ToString(thumbprint).Replace("-", string.Empty);
							if (string.Equals(expectedThumbprint, thumbprintText) && MatchesIssuerAndSerial(issuer, serialNumber, certificate))
							{
								matches = true;
							}
						}
						// The first certificate that passes the filters and verifies the RSA
						// signature over attributesHash decides the result. The code builds a
						// chain validator from all embedded certificates and returns its verdict
						// for that certificate, without trying any later ones.
						if (matches && thumbprint.Length > signature.Length >> 3 && ((RSACryptoServiceProvider)(object)certificate.Zuctpgy8).VerifyHash(attributesHash, hashOid, signature))
						{
							Vtkdtjmxy7.Vvmiunmzr2 chainValidator = new Vtkdtjmxy7.Vvmiunmzr2();
							chainValidator.Kbuzslrwc1();
							chainValidator.Ebcws9(certificates);
							return chainValidator.Xobuca9(certificate);
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Reads the Base64 bytes as little-endian UTF-16 units and subtracts key modulo 65536
			/// from each unit. It also advances a linear congruential seed for each unit. The text
			/// must start and end with fixed marker strings, which are removed, or the method
			/// returns null.
			/// </summary>
			private static string DecodeString(string encoded, int key)
			{
				int shift = -key;
				byte[] bytes = Convert.FromBase64String(encoded);
				char[] chars = new char[bytes.Length / 2];
				for (int i = 0; i < chars.Length; i++)
				{
					chars[i] = (char)(bytes[i * 2] | (ushort)(bytes[i * 2 + 1] << 8));
				}
				char[] decoded = new char[chars.Length];
				int seed = 584326600;
				for (int i = 0; i < chars.Length; i++)
				{
					decoded[i] = Convert.ToChar((Convert.ToInt32(chars[i]) + shift + 65535 + 1) % 65536 ^ (ushort)(65536 & seed));
					seed = seed * 1103515245 + 12345 & int.MaxValue;
				}
				string text = new string(decoded);
				if (!text.StartsWith("UqvNmjtq") || !text.EndsWith("UfViZ466"))
				{
					return null;
				}
				return text.Substring("UqvNmjtq".Length, text.Length - "UqvNmjtq".Length - "UfViZ466".Length);
			}

			/// <summary>
			/// Reads PE headers from a seekable stream and computes the Authenticode image hash. It
			/// owns the stream once constructed and disposes it in Close.
			/// </summary>
			private class PeImageReader
			{
				private byte[] buffer;

				private Stream stream;

				/// <summary>
				/// Stays at 0 until LoadHeaders has read the first buffer, then becomes 1 even if
				/// validation failed. Later calls therefore never reload and use whatever fields
				/// were set.
				/// </summary>
				private int loadState;

				/// <summary>
				/// The number of bytes read into buffer at first. ComputeImageHash may shorten it
				/// to where hashing must stop.
				/// </summary>
				private int headerLength;

				private int peHeaderOffset;

				private int certificateTableOffset;

				private int certificateTableSize;

				private int symbolTableOffset;

				private bool isPe32Plus;

				internal PeImageReader(Stream fs)
				{
					stream = fs;
					loadState = 0;
					buffer = new byte[4096];
				}

				internal void Close()
				{
					if (stream != null)
					{
						stream.Dispose();
						stream = null;
					}
				}

				internal int PeHeaderOffset
				{
					get
					{
						if (loadState < 1 && !EnsureLoaded())
						{
							return 0;
						}
						return peHeaderOffset;
					}
				}

				internal bool EnsureLoaded()
				{
					if (LoadHeaders() != 0)
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Returns 0 on success. Failures return 1 for no stream, 2 for fewer than 64
				/// bytes, 3 for a wrong first signature, -1 for a PE header offset past the buffer,
				/// 4 for an offset past the stream and 5 for a wrong PE signature.
				/// </summary>
				internal int LoadHeaders()
				{
					if (stream == null)
					{
						return 1;
					}
					stream.Position = 0L;
					headerLength = stream.Read(buffer, 0, buffer.Length);
					loadState = 1;
					if (headerLength < 64)
					{
						return 2;
					}
					if (BitConverter.ToUInt16(buffer, 0) != 23117)
					{
						return 3;
					}
					// Offset 60 of the DOS header holds the file offset of the PE header.
					peHeaderOffset = BitConverter.ToInt32(buffer, 60);
					if (peHeaderOffset > buffer.Length)
					{
						return -1;
					}
					if (peHeaderOffset > stream.Length)
					{
						return 4;
					}
					if (BitConverter.ToUInt32(buffer, peHeaderOffset) != 17744)
					{
						return 5;
					}
					// The optional header starts 24 bytes after the PE signature, and its first
					// field is the magic that tells PE32 from PE32+. The certificate table
					// directory entry sits at +152 for PE32 or +168 for PE32+. The symbol table
					// pointer is at +12.
					ushort magic = BitConverter.ToUInt16(buffer, peHeaderOffset + 24);
					int pe32PlusMagic = 523;
					isPe32Plus = magic == pe32PlusMagic;
					if (isPe32Plus)
					{
						certificateTableOffset = BitConverter.ToInt32(buffer, peHeaderOffset + 168);
						certificateTableSize = BitConverter.ToInt32(buffer, peHeaderOffset + 168 + 4);
					}
					else
					{
						certificateTableOffset = BitConverter.ToInt32(buffer, peHeaderOffset + 152);
						certificateTableSize = BitConverter.ToInt32(buffer, peHeaderOffset + 156);
					}
					symbolTableOffset = BitConverter.ToInt32(buffer, peHeaderOffset + 12);
					return 0;
				}

				/// <summary>
				/// Skips the 8-byte header of the first certificate entry and returns the rest of
				/// the table. It returns null when the table is 8 bytes or smaller.
				/// </summary>
				internal byte[] ReadCertificateTable()
				{
					if (loadState < 1 && !EnsureLoaded())
					{
						return null;
					}
					if (certificateTableSize > 8)
					{
						byte[] data = new byte[certificateTableSize - 8];
						stream.Position = certificateTableOffset + 8;
						stream.Read(data, 0, data.Length);
						return data;
					}
					return null;
				}

				/// <summary>
				/// Hashes the first buffer but leaves out the 4-byte checksum at peHeaderOffset+88
				/// and the 8-byte certificate directory entry. For PE32 the steps go 88 to 92, then
				/// hash 60 bytes to 152, then skip to 160. PE32+ hashes 76 bytes to 168 and skips
				/// to 176. The rest of the file is then hashed up to the certificate table, or else
				/// up to the symbol table, or else to the end. The buffer and headerLength are
				/// changed, so each reader supports one call.
				/// </summary>
				internal byte[] ComputeImageHash(HashAlgorithm hashAlgorithm)
				{
					if (loadState < 1 && !EnsureLoaded())
					{
						return null;
					}
					stream.Position = headerLength;
					int padding = 0;
					long remaining;
					if (certificateTableOffset > 0)
					{
						if (certificateTableOffset < headerLength)
						{
							headerLength = certificateTableOffset;
							remaining = 0L;
						}
						else
						{
							remaining = certificateTableOffset - headerLength;
						}
					}
					else if (symbolTableOffset > 0)
					{
						// Zeroes the symbol table pointer and the symbol count in the buffered
						// COFF header before hashing.
						buffer[PeHeaderOffset + 12] = 0;
						buffer[PeHeaderOffset + 13] = 0;
						buffer[PeHeaderOffset + 14] = 0;
						buffer[PeHeaderOffset + 15] = 0;
						buffer[PeHeaderOffset + 16] = 0;
						buffer[PeHeaderOffset + 17] = 0;
						buffer[PeHeaderOffset + 18] = 0;
						buffer[PeHeaderOffset + 19] = 0;
						if (symbolTableOffset < headerLength)
						{
							headerLength = symbolTableOffset;
							remaining = 0L;
						}
						else
						{
							remaining = symbolTableOffset - headerLength;
						}
					}
					else
					{
						// With no table to stop at, the whole file is hashed and padded to a
						// multiple of 8. For example, a length of 1003 gives 1003 & 7 = 3, so 5
						// zero bytes are added.
						padding = (int)(stream.Length & 7);
						if (padding > 0)
						{
							padding = 8 - padding;
						}
						remaining = stream.Length - headerLength;
					}
					int position = peHeaderOffset + 88;
					hashAlgorithm.TransformBlock(buffer, 0, position, buffer, 0);
					position += 4;
					if (isPe32Plus)
					{
						hashAlgorithm.TransformBlock(buffer, position, 76, buffer, position);
						position += 84;
					}
					else
					{
						hashAlgorithm.TransformBlock(buffer, position, 60, buffer, position);
						position += 68;
					}
					if (remaining == 0L)
					{
						hashAlgorithm.TransformFinalBlock(buffer, position, headerLength - position);
					}
					else
					{
						hashAlgorithm.TransformBlock(buffer, position, headerLength - position, buffer, position);
						// Splits the remaining bytes into 4096-byte blocks. A remainder of 10000
						// gives 2 full blocks and a last block of 1808 bytes. A remainder of 8192
						// gives 2 blocks and 0 left over, which becomes 1 full block followed by a
						// last block of 4096.
						long blockCount = remaining >> 12;
						int lastBlockSize = (int)(remaining - (blockCount << 12));
						if (lastBlockSize == 0)
						{
							blockCount--;
							lastBlockSize = 4096;
						}
						while (blockCount-- > 0)
						{
							stream.Read(buffer, 0, buffer.Length);
							hashAlgorithm.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
						}
						// A short final read means the file ended before the expected range, so no
						// hash is returned.
						if (stream.Read(buffer, 0, lastBlockSize) != lastBlockSize)
						{
							return null;
						}
						if (padding > 0)
						{
							hashAlgorithm.TransformBlock(buffer, 0, lastBlockSize, buffer, 0);
							hashAlgorithm.TransformFinalBlock(new byte[padding], 0, padding);
						}
						else
						{
							hashAlgorithm.TransformFinalBlock(buffer, 0, lastBlockSize);
						}
					}
					return hashAlgorithm.Hash;
				}
			}

			private static partial class Vtkdtjmxy7
			{
				internal partial class Xxqhvpp6
				{
					private Xsojz7 uOGTQjz57;

					private byte[] DNPPJEr;

					private Xsojz7 KSTUqWX3260;

					private string T8617;

					private string IpLJ;

					private byte[] bNPg8231;

					private Xsojz7 VMDUlhp08;

					private string U915;

					private byte[] Nkvgkvv9150;

					private byte[] KPZsLv1695;

					private string P321;

					private byte[] EYuEVyv731;

					private byte[] EkobvSU;

					private RSA _fLkP63;

					private int bhOq8;

					private byte[] yfUA9000;

					private byte[] XQsOX4232;

					private byte[] kPme9;
				}
			}
		}
	}
}
