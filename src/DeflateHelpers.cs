/*
 * Decompresses a Huffman-coded bit stream read from a source stream and writes the plain bytes to
 * a destination. Inflater drives the work: whenever no block is active it reads a block header
 * through BitReader, then decodes raw bytes, literals and back-references from that block until it
 * yields nothing. Every output byte is also fed into an OutputWindow ring buffer, so that later
 * back-references can copy earlier output. A match longer than the caller's remaining buffer space
 * is held in matchRemaining and finished on the next Read call.
 */
using System;
using System.IO;

internal sealed class DeflateHelpers
{
	public static void CopyStream(Stream source, Stream destination)
	{
		byte[] buffer = new byte[4096];
		Inflater inflater = new Inflater(source);
		int count;
		// Loops until Read returns 0, which happens only after the block flagged as final has been
		// fully consumed.
		while ((count = inflater.Read(buffer, 0, buffer.Length)) > 0)
		{
			destination.Write(buffer, 0, count);
		}
	}

	public sealed class Inflater
	{
		private BitReader reader;
		private HuffmanCodePair codes;
		private bool finalBlock;
		private int storedRemaining;
		private long blockStart;
		private long blockEnd;
		private bool endOfStream;
		private int matchRemaining;
		private bool endOfBlock;
		/// <summary>
		/// Back-reference distances are checked against this Size, so the window bounds how far
		/// back a match may reach.
		/// </summary>
		private OutputWindow window = new OutputWindow(32769);
		/// <summary>
		/// A negative value means no block is active, and the next Read call must parse a header
		/// first.
		/// </summary>
		private int blockType = -1;
		private int matchDistance = -1;

		public Inflater(Stream input)
		{
			reader = new BitReader(input);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || endOfStream)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				// ReadBlockHeader returns false only once the final block is done, which latches
				// endOfStream so later calls return 0 at once.
				while (blockType < 0 && !endOfStream)
				{
					endOfStream = !ReadBlockHeader();
				}
				if (endOfStream)
				{
					break;
				}
				int read = ReadBlockData(buffer, offset + total, count - total);
				if (read > 0)
				{
					total += read;
				}
				else
				{
					// A block that produced nothing is finished, so the next pass of the loop
					// reads a new header.
					blockType = -1;
				}
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			if (finalBlock)
			{
				return false;
			}
			blockStart = reader.BitPosition;
			finalBlock = reader.ReadBits(1) > 0;
			blockType = reader.ReadBits(3);
			// Type 4 carries raw bytes after byte alignment. Type 3 uses the fixed code pair, and
			// type 1 reads its own code tables from the stream.
			if (blockType == 4)
			{
				reader.AlignToByte();
				int length = reader.ReadBits(16) ^ 0xE117;
				storedRemaining = length;
				codes = null;
				// Stored blocks have no end symbol; ReadBlockData returns 0 once storedRemaining
				// reaches zero.
				endOfBlock = true;
			}
			else if (blockType == 3)
			{
				storedRemaining = 0;
				codes = DeflateTables.FixedCodes;
				endOfBlock = false;
			}
			else if (blockType == 1)
			{
				HuffmanEntry[] literalCodes;
				HuffmanEntry[] distanceCodes;
				ReadDynamicTables(reader, out literalCodes, out distanceCodes);
				storedRemaining = 0;
				codes = DeflateTables.CreateCodePair(literalCodes, distanceCodes);
				endOfBlock = false;
			}
			blockEnd = reader.BitPosition;
			return true;
		}

		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 4)
			{
				if (storedRemaining > 0)
				{
					int length = Math.Min(count, storedRemaining);
					reader.ReadBytes(buffer, offset, length);
					window.Write(buffer, offset, length);
					storedRemaining -= length;
					offset += length;
				}
			}
			else if (!endOfBlock)
			{
				if (matchRemaining > 0)
				{
					// Finishes a match that an earlier call stopped partway through before any new
					// symbol is decoded.
					CopyMatch(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, codes.LiteralTree);
					// Symbol 256 ends the block. Symbols 257 to 285 start a length and distance
					// pair, and lower symbols are literal bytes.
					endOfBlock = symbol == 256;
					if (endOfBlock)
					{
						break;
					}
					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count--;
					}
					else if (symbol <= 285)
					{
						int length = ReadLength(reader, symbol);
						matchDistance = ReadDistance(reader, codes.DistanceTree);
						// The distance must be at least 1 and no larger than either the window or
						// the bytes produced so far, or the copy would read unwritten history.
						if (matchDistance <= 0 || matchDistance > window.Size || matchDistance > window.TotalWritten)
						{
							throw new InvalidDataException("Invalid back-reference distance in compressed data.");
						}
						matchRemaining = length;
						CopyMatch(buffer, ref offset, ref count);
					}
				}
			}
			blockEnd = reader.BitPosition;
			return offset - start;
		}

		private void CopyMatch(byte[] buffer, ref int offset, ref int count)
		{
			int length = Math.Min(matchRemaining, count);
			// Takes at most matchDistance bytes, because an overlapping match repeats with that
			// period. With distance 3 and length 7, the 3 bytes are copied 3, 3, then 1 times.
			byte[] recent = window.GetRecent(matchDistance, Math.Min(length, matchDistance));
			count -= length;
			matchRemaining -= length;
			while (length > recent.Length)
			{
				Array.Copy(recent, 0, buffer, offset, recent.Length);
				offset += recent.Length;
				length -= recent.Length;
				window.Write(recent, 0, recent.Length);
			}
			Array.Copy(recent, 0, buffer, offset, length);
			offset += length;
			window.Write(recent, 0, length);
		}

		public bool Skip(int count)
		{
			byte[] buffer = new byte[1024];
			int read;
			// Returns true only if all count bytes were consumed before the output ran out.
			while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
			{
				count -= read;
			}
			return count <= 0;
		}

		public void DiscardOutput()
		{
			byte[] buffer = new byte[1024];
			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		private static int DecodeSymbol(BitReader reader, HuffmanTree tree)
		{
			while (tree != null && !tree.IsLeaf)
			{
				// Walks from the root one bit at a time, where 1 goes right and 0 goes left, until
				// it reaches a leaf.
				tree = reader.ReadBits(1) > 0 ? tree.Right : tree.Left;
			}
			return tree.Symbol;
		}

		private static int ReadLength(BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			DeflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int ReadDistance(BitReader reader, HuffmanTree tree)
		{
			int symbol = DecodeSymbol(reader, tree);
			int baseDistance = DeflateTables.DistanceBase[symbol];
			int extraBits = DeflateTables.DistanceExtraBits[symbol];
			if (extraBits <= 0)
			{
				return baseDistance;
			}
			return baseDistance + reader.ReadBits(extraBits);
		}

		private void ReadDynamicTables(BitReader reader, out HuffmanEntry[] literalCodes, out HuffmanEntry[] distanceCodes)
		{
			// Header counts give 257 to 288 literal codes, 1 to 32 distance codes and 4 to 19
			// code-length codes.
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = DeflateTables.CodeLengthOrder;
			int[] codeLengthLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				// Code-length lengths arrive in CodeLengthOrder, and any positions not sent stay
				// zero.
				codeLengthLengths[order[i]] = reader.ReadBits(3);
			}
			HuffmanEntry[] codeLengthCodes = DeflateTables.CreateEntries(codeLengthLengths);
			HuffmanTree codeLengthTree = DeflateTables.BuildTree(codeLengthCodes);
			// Literal and distance lengths are decoded as one run, so a repeat code may cross from
			// the literal part into the distance part.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalCodes = new HuffmanEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literalCodes[i].Length = lengths[i];
			}
			DeflateTables.AssignCodes(literalCodes);
			distanceCodes = new HuffmanEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
			{
				distanceCodes[i].Length = lengths[i + literalCount];
			}
			DeflateTables.AssignCodes(distanceCodes);
		}

		private static int[] ReadCodeLengths(BitReader reader, HuffmanTree tree, int count)
		{
			int[] lengths = new int[count];
			int i = 0;
			while (i < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
				}
				else if (symbol == 16)
				{
					// Symbol 16 repeats the previous length 3 to 6 times, which is why it is
					// rejected at index 0.
					int repeat = reader.ReadBits(2) + 3;
					if (i == 0 || i + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					for (int j = 0; j < repeat; j++)
					{
						lengths[i + j] = lengths[i - 1];
					}
					i += repeat - 1;
				}
				else if (symbol == 17)
				{
					int zeros = reader.ReadBits(3) + 3;
					if (i + zeros > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					// The array starts zeroed, so zero runs only advance i: 3 to 10 here, and 11
					// to 138 for symbol 18.
					i += zeros - 1;
				}
				else if (symbol == 18)
				{
					int zeros = reader.ReadBits(7) + 11;
					if (i + zeros > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					i += zeros - 1;
				}
				// The repeat cases add one less than their run length, so this increment completes
				// the skip.
				i++;
			}
			return lengths;
		}
	}

	private sealed class BitReader
	{
		private uint bitBuffer;
		private int bitsUsed;
		private int bitsLoaded;
		private Stream stream;
		internal long BitPosition;

		internal BitReader(Stream input)
		{
			stream = input;
		}

		/// <summary>
		/// Bits are taken least significant first. Reading 3 then 7 bits loads two bytes, returns
		/// bits 0 to 2 and then 3 to 9, and then shifts the buffer right by 10, leaving 6 bits.
		/// </summary>
		internal int ReadBits(int count)
		{
			BitPosition += count;
			int needed = count - (bitsLoaded - bitsUsed);
			while (needed > 0)
			{
				// At end of stream ReadByte returns -1, and the checked conversion to uint throws
				// OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitsLoaded;
				bitsLoaded += 8;
				needed -= 8;
			}
			int value = (int)(bitBuffer >> bitsUsed) & ((1 << count) - 1);
			bitsUsed += count;
			if (bitsLoaded == bitsUsed)
			{
				bitsUsed = bitsLoaded = 0;
				bitBuffer = 0u;
			}
			else if (bitsUsed >= 8)
			{
				bitBuffer >>= bitsUsed;
				bitsLoaded -= bitsUsed;
				bitsUsed = 0;
			}
			return value;
		}

		internal void AlignToByte()
		{
			// Dropping the unread bits of the current byte still counts them in BitPosition.
			if (bitsLoaded != bitsUsed)
			{
				BitPosition += bitsLoaded - bitsUsed;
			}
			bitsLoaded = bitsUsed = 0;
			bitBuffer = 0u;
		}

		internal void ReadBytes(byte[] buffer, int offset, int count)
		{
			int read = stream.Read(buffer, offset, count);
			BitPosition += read << 3;
		}
	}

	private sealed class OutputWindow
	{
		private byte[] buffer;
		private int position;
		internal int Size;
		internal long TotalWritten;

		internal OutputWindow(int size)
		{
			Size = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[position++] = value;
			if (position >= Size)
			{
				position = 0;
			}
			TotalWritten++;
		}

		internal void Write(byte[] data, int offset, int count)
		{
			TotalWritten += count;
			// When count is at least Size, only the last Size bytes are kept, starting at index 0.
			if (count >= Size)
			{
				Array.Copy(data, offset + count - Size, buffer, 0, Size);
				position = 0;
				return;
			}
			if (position + count > Size)
			{
				// With Size 10, position 8 and count 5, two bytes go to the end, three go to the
				// front, and position becomes 3.
				int first = Size - position;
				int rest = position + count - Size;
				Array.Copy(data, offset, buffer, position, first);
				Array.Copy(data, offset + first, buffer, 0, rest);
				position = rest;
				return;
			}
			Array.Copy(data, offset, buffer, position, count);
			position += count;
			if (position == Size)
			{
				position = 0;
			}
		}

		internal byte[] GetRecent(int distance, int length)
		{
			byte[] result = new byte[length];
			// The span wraps when it starts before index 0. With position 2, distance 5 and length
			// 4, tail is 3: the bytes come from the last 3 slots and then from slot 0.
			if (position < distance)
			{
				int tail = distance - position;
				if (tail < length)
				{
					Array.Copy(buffer, Size - tail, result, 0, tail);
					Array.Copy(buffer, 0, result, tail, length - tail);
				}
				else
				{
					Array.Copy(buffer, Size - tail, result, 0, length);
				}
				return result;
			}
			Array.Copy(buffer, position - distance, result, 0, length);
			return result;
		}
	}
}
