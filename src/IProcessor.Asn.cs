/*
 * Reads and builds nested byte elements in ASN.1 BER/DER tag-length-value form, and turns object
 * identifiers into their encoded form and back. Xsojz7 holds one element: a tag byte in
 * fFtfWXs5501, its content bytes in wcl and, for constructed tags (bit 32 set), its child elements
 * in ku4992. The byte[] constructor reads the header and then descends through DecodeChildren and
 * ReadElement into nested constructed elements. Encode works the other way: it encodes the
 * children first and prefixes the tag and a short- or long-form length. OidConverter builds an
 * element from CryptoConfig.EncodeOID output and converts an element's content back into numeric
 * components.
 */
namespace DentalHelperLib
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    public partial class IProcessor : IIProcessor, IDisposable
    {
        private static partial class A
        {
            private static partial class Vtkdtjmxy7
            {
                internal sealed partial class Xsojz7
                {
                    /// <summary>
                    /// Expects a complete element starting at index 0; a primitive copies only its
                    /// declared length, while a constructed element reads children up to the end of
                    /// the array.
                    /// </summary>
                    internal Xsojz7(byte[] data)
                    {
                        fFtfWXs5501 = data[0];
                        int lengthByteCount = 0;
                        int length = data[1];
                        // A length byte above 128 is the long form, and its low bits count the
                        // big-endian length bytes that follow; for example, 0x82 0x01 0x2C gives
                        // 1*256+44 = 300, with content copied from index 4. A length byte of
                        // exactly 128 returns without storing content.
                        if (length > 128)
                        {
                            lengthByteCount = length - 128;
                            length = 0;
                            for (int i = 0; i < lengthByteCount; i++)
                            {
                                length *= 256;
                                length += data[i + 2];
                            }
                        }
                        else if (length == 128)
                        {
                            return;
                        }
                        wcl = new byte[length];
                        Buffer.BlockCopy(data, 2 + lengthByteCount, wcl, 0, length);
                        // The raw content stays in wcl, and it is also parsed a second time as a
                        // sequence of child elements.
                        if ((fFtfWXs5501 & 32) == 32)
                        {
                            int offset = 2 + lengthByteCount;
                            DecodeChildren(data, ref offset, data.Length);
                        }
                    }

                    internal int ChildCount
                    {
                        get
                        {
                            // With no child list yet, the count is 0.
                            if (ku4992 == null)
                            {
                                return 0;
                            }
                            return ku4992.Count;
                        }
                    }

                    internal byte Tag
                    {
                        get { return fFtfWXs5501; }
                    }

                    internal int Length
                    {
                        get
                        {
                            if (wcl != null)
                            {
                                return wcl.Length;
                            }
                            return 0;
                        }
                    }

                    internal byte[] Value
                    {
                        // The getter returns a copy, so callers cannot change the stored bytes;
                        // with nothing stored, Encode runs first and fills wcl from the children.
                        get
                        {
                            if (wcl == null)
                            {
                                Encode();
                            }
                            return (byte[])wcl.Clone();
                        }
                        set
                        {
                            // A null assignment is ignored, and any other value is stored as a
                            // copy.
                            if (value != null)
                            {
                                wcl = (byte[])value.Clone();
                            }
                        }
                    }

                    private static bool BytesEqual(byte[] first, byte[] second)
                    {
                        // The lengths are compared first, and the loop returns false at the first
                        // byte that differs.
                        bool equal = first.Length == second.Length;
                        if (equal)
                        {
                            for (int i = 0; i < first.Length; i++)
                            {
                                if (first[i] != second[i])
                                {
                                    return false;
                                }
                            }
                        }
                        return equal;
                    }

                    internal bool ValueEquals(byte[] other)
                    {
                        return BytesEqual(wcl, other);
                    }

                    internal Xsojz7 AddChild(Xsojz7 child)
                    {
                        // Null children are ignored, and the list is created on the first add; the
                        // child is returned so it can be created and added in one expression.
                        if (child != null)
                        {
                            if (ku4992 == null)
                            {
                                ku4992 = new ArrayList();
                            }
                            ku4992.Add(child);
                        }
                        return child;
                    }

                    internal byte[] Encode()
                    {
                        byte[] content = null;
                        byte[] result;
                        int lengthByte;
                        // When there are children, their concatenated encodings become the content
                        // and wcl is not used; an element with neither children nor content
                        // encodes as two bytes, the tag and a zero length.
                        if (ChildCount > 0)
                        {
                            int totalLength = 0;
                            var encodedChildren = new ArrayList();
                            foreach (object child in ku4992)
                            {
                                byte[] encoded = ((Xsojz7)child).Encode();
                                encodedChildren.Add(encoded);
                                totalLength += encoded.Length;
                            }
                            content = new byte[totalLength];
                            int position = 0;
                            for (int i = 0; i < ku4992.Count; i++)
                            {
                                byte[] encoded = (byte[])encodedChildren[i];
                                Buffer.BlockCopy(encoded, 0, content, position, encoded.Length);
                                position += encoded.Length;
                            }
                        }
                        else if (wcl != null)
                        {
                            content = wcl;
                        }

                        lengthByte = 0;
                        if (content != null)
                        {
                            int contentLength = content.Length;
                            // Lengths over 127 use the long form, where 129 to 132 mean that 1 to
                            // 4 big-endian length bytes follow; for example, 300 bytes gives 130,
                            // then 0x01 0x2C, for 304 bytes in all.
                            if (contentLength > 127)
                            {
                                if (contentLength <= 255)
                                {
                                    result = new byte[3 + contentLength];
                                    Buffer.BlockCopy(content, 0, result, 3, contentLength);
                                    lengthByte = 129;
                                    result[2] = (byte)contentLength;
                                }
                                else if (contentLength <= 65535)
                                {
                                    result = new byte[4 + contentLength];
                                    Buffer.BlockCopy(content, 0, result, 4, contentLength);
                                    lengthByte = 130;
                                    result[2] = (byte)(contentLength >> 8);
                                    result[3] = (byte)contentLength;
                                }
                                else if (contentLength <= 16777215)
                                {
                                    result = new byte[5 + contentLength];
                                    Buffer.BlockCopy(content, 0, result, 5, contentLength);
                                    lengthByte = 131;
                                    result[2] = (byte)(contentLength >> 16);
                                    result[3] = (byte)(contentLength >> 8);
                                    result[4] = (byte)contentLength;
                                }
                                else
                                {
                                    result = new byte[6 + contentLength];
                                    Buffer.BlockCopy(content, 0, result, 6, contentLength);
                                    lengthByte = 132;
                                    result[2] = (byte)(contentLength >> 24);
                                    result[3] = (byte)(contentLength >> 16);
                                    result[4] = (byte)(contentLength >> 8);
                                    result[5] = (byte)contentLength;
                                }
                            }
                            else
                            {
                                // In the short form the length byte is the content length itself,
                                // so 5 content bytes give 7 bytes in all.
                                result = new byte[2 + contentLength];
                                Buffer.BlockCopy(content, 0, result, 2, contentLength);
                                lengthByte = contentLength;
                            }
                            // Stores the concatenated children as the content when none was set,
                            // so Length and Value afterwards reflect the children.
                            if (wcl == null)
                            {
                                wcl = content;
                            }
                        }
                        else
                        {
                            result = new byte[2];
                        }
                        result[0] = fFtfWXs5501;
                        result[1] = (byte)lengthByte;
                        return result;
                    }

                    private void DecodeChildren(byte[] data, ref int offset, int end)
                    {
                        // At least two bytes must remain for a tag and length header; ReadElement
                        // leaves offset just after the header, and the content is skipped by
                        // adding length afterwards.
                        while (offset < end - 1)
                        {
                            ReadElement(data, ref offset, out byte tag, out int length, out byte[] content);
                            if (tag != 0)
                            {
                                Xsojz7 child = AddChild(new Xsojz7(tag, content));
                                if ((tag & 32) == 32)
                                {
                                    // Recursion uses a copy of the offset, bounded by this child's
                                    // content end, so the parent resumes right after the child.
                                    int childOffset = offset;
                                    child.DecodeChildren(data, ref childOffset, childOffset + length);
                                }
                                offset = offset + length;
                            }
                        }
                    }

                    private static void ReadElement(byte[] data, ref int offset, out byte tag, out int length, out byte[] content)
                    {
                        // Only the tag and length bytes advance offset; the content is copied out
                        // but not skipped. For example, 0x81 0xC8 reads one length byte, giving
                        // 200.
                        tag = data[offset++];
                        length = data[offset++];
                        if ((length & 128) == 128)
                        {
                            int lengthByteCount = length & 127;
                            length = 0;
                            for (int i = 0; i < lengthByteCount; i++)
                            {
                                length = length * 256 + data[offset++];
                            }
                        }
                        content = new byte[length];
                        Buffer.BlockCopy(data, offset, content, 0, length);
                    }

                    internal Xsojz7 this[int index]
                    {
                        get
                        {
                            // Returns null when there are no children or the index is past the
                            // end; the catch also turns other failures, such as the
                            // ArgumentOutOfRangeException from a negative index, into null.
                            try
                            {
                                if (ku4992 == null || index >= ku4992.Count)
                                {
                                    return null;
                                }
                                return (Xsojz7)ku4992[index];
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }

                    internal Xsojz7 GetChild(int index, byte tag)
                    {
                        try
                        {
                            if (ku4992 == null || index >= ku4992.Count)
                            {
                                return null;
                            }
                            var child = (Xsojz7)ku4992[index];
                            // Also returns null when the child at that position has a different
                            // tag, so callers can check position and element type in one call.
                            if (child.Tag == tag)
                            {
                                return child;
                            }
                            return null;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }

                internal static class OidConverter
                {
                    internal static Xsojz7 FromOid(string oid)
                    {
                        if (oid == null)
                        {
                            return null;
                        }
                        // EncodeOID returns a full element with tag, length and content, which the
                        // byte[] constructor parses; a null identifier gives null.
                        return new Xsojz7(CryptoConfig.EncodeOID(oid));
                    }

                    internal static string ToOid(Xsojz7 element)
                    {
                        if (element == null)
                        {
                            return null;
                        }
                        // Value holds only the content bytes; the first byte packs the first two
                        // components as 40*X+Y. For example, 42 gives 1 and 2, while 120 gives 3
                        // and 0, which is folded to 2 and 40.
                        byte[] bytes = element.Value;
                        var builder = new StringBuilder();
                        byte first = (byte)(bytes[0] / 40);
                        byte second = (byte)(bytes[0] % 40);
                        if (first > 2)
                        {
                            second += (byte)((first - 2) * 40);
                            first = 2;
                        }
                        builder.Append(first.ToString(CultureInfo.InvariantCulture));
                        // The same returned string is appended before each component after the
                        // first.
                        string separator = A.a3("", 11198);
                        builder.Append(separator);
                        builder.Append(second.ToString(CultureInfo.InvariantCulture));
                        ulong value = 0ul;
                        for (byte i = 1; i < bytes.Length; i++)
                        {
                            // Each byte adds its low 7 bits, and a set bit 128 means more bytes
                            // follow; for example, 0x86 0x48 gives 6, then 6*128+72 = 840, which
                            // is then appended.
                            value = value << 7 | (byte)(bytes[i] & 127);
                            if ((bytes[i] & 128) != 128)
                            {
                                builder.Append(separator);
                                builder.Append(value.ToString(CultureInfo.InvariantCulture));
                                value = 0ul;
                            }
                        }
                        return builder.ToString();
                    }
                }

                /// <summary>
                /// Every member except None is a single bit, so members can be combined with
                /// bitwise OR; the declaration order does not affect the values.
                /// </summary>
                [Flags]
                internal enum AsnOptions : int
                {
                    Option1024 = 1024,
                    None = 0,
                    Option8 = 8,
                    Option2 = 2,
                    Option1 = 1,
                    Option65536 = 65536,
                    Option32 = 32,
                }
            }
        }
    }
}
