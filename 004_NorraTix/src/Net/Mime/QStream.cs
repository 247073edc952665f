/*
 * Buffers written bytes in memory and returns them in first-in, first-out order through Read. Each
 * Write copies its slice into a new array and queues it. Read drains the oldest array and
 * remembers how far into it the previous read stopped, while size counts the bytes not yet read.
 */
using System;
using System.IO;
using System.Collections;

namespace NorraTix.Net.Mime
{
	internal class QStream : Stream 
	{
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Length is the number of unread bytes, so it shrinks as Read consumes them.
		/// </summary>
		public override long Length
		{
			get
			{
				return size;
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void Close()
		{

		}

		public override void Flush()
		{
		}

		/// <summary>
		/// Copies up to count bytes from the queued chunks and returns how many were copied; the
		/// result is less than count only when the queue runs dry, and 0 when nothing is queued.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
		    int num = 0;
			while(count > 0)
			{
				if(size <= 0)
					return num;

				byte[] queueBuffer = (byte[])queue.Peek();
				int num2 = queueBuffer.Length-beginningOffset;
				// A partly used chunk stays at the head. For example, with 10 bytes left and count
				// 4, only 4 are copied and beginningOffset moves on by 4.
				if(num2 > count)
				{
					Array.Copy(queueBuffer, beginningOffset, buffer, offset, count);
					num += count;
					size -= count;
					beginningOffset += count;
					return num;
				}
			
				Array.Copy(queueBuffer, beginningOffset, buffer, offset, num2);
				queue.Dequeue();

				offset += num2;
				num += num2;
				size -= num2;
				count -= num2;
				beginningOffset = 0;
			}

			return num;
		}


		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long v)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] newBuffer = new byte[count];
			Array.Copy(buffer, offset, newBuffer, 0, count);
			size += newBuffer.Length;
			queue.Enqueue(newBuffer);
		}

		/// <summary>
		/// Index of the first unread byte in the head chunk; it returns to 0 whenever that chunk is
		/// dequeued.
		/// </summary>
		int beginningOffset;
		int size;
		readonly Queue queue = new Queue();
	}
}
