/*
 * Hands out integer handles for values of T and keeps a two-way map, so each value holds at most
 * one handle and each handle names one value. Handles run from 1 up to the maximum given to the
 * constructor. A rolling cursor starts each search for a free handle where the last search ended,
 * so a released handle is reused only after the cursor wraps round to it. Every member takes a
 * lock on the instance, so one provider can be shared across threads.
 */
using System;
using System.Collections.Generic;

namespace UAWrapper.RuntimeServer
{
	internal class HandleProvider<T>
	{
		private int m_maximumHandles;

		/// <summary>
		/// With no limit given, handles run over 1..int.MaxValue, so 0 and negative numbers are
		/// never handed out.
		/// </summary>
		internal HandleProvider() : this(int.MaxValue)
		{ }

		/// <summary>
		/// Cursor for the next handle to try; it stays within 1..maximum.
		/// </summary>
		private int m_nextHandle = 1;
		/// <summary>
		/// The two dictionaries always change together, so each one is the exact inverse of the
		/// other.
		/// </summary>
		private Dictionary<T,int> m_valueToHandle = new Dictionary<T,int>();
		private Dictionary<int,T> m_handleToValue = new Dictionary<int,T>();

		internal HandleProvider(int maximumHandles)
		{
			m_maximumHandles = maximumHandles;
		}

		internal int AcquireHandle(T handleValue)
		{
			lock (this)
			{
				// A value may hold only one handle, so a second acquire for an equal value throws.
				if (m_valueToHandle.ContainsKey(handleValue))
				{
					throw new InvalidOperationException(String.Format("A handle for value \"{0}\" has already been acquired.", handleValue.ToString()));
				}

				// Remembering the start lets the loop stop after one full lap when every handle is
				// taken, rather than spinning.
				int startHandle = m_nextHandle;

				do
				{
					if (!m_handleToValue.ContainsKey(m_nextHandle))
					{
						// found one
						m_valueToHandle.Add(handleValue, m_nextHandle);
						m_handleToValue.Add(m_nextHandle, handleValue);
						
						// reset next handle if its bigger than the maximum handle
						int handle = m_nextHandle;
						// Advances past the handle just used and wraps to 1 after the maximum. For
						// example, with maximum 3 and cursor 3, handle 3 is returned and the
						// cursor becomes 1.
						m_nextHandle = m_nextHandle == m_maximumHandles ? 1 : m_nextHandle + 1;
						return handle;
					}

					// reset next handle if its bigger than the maximum handle
					if (m_nextHandle == m_maximumHandles)
					{
						// Set to 0 so that the increment below wraps the cursor to 1.
						m_nextHandle = 0;
					}

					m_nextHandle++;
				}
				while (startHandle != m_nextHandle);

				// Reached only after trying every handle from the start round to itself.
				throw new InvalidOperationException("No more handles available.");
			}
		}

		internal void ReleaseHandle(int handle)
		{
			lock (this)
			{
				// Releasing an unknown or already released handle throws.
				if (m_handleToValue.ContainsKey(handle))
				{
					T handleValue = m_handleToValue[handle];
					m_handleToValue.Remove(handle);
					m_valueToHandle.Remove(handleValue);
				}
				else
				{
					throw new InvalidOperationException(String.Format("The handle \"{0}\" has not been acquired.", handle));
				}
			}
		}

		internal bool HasAcquiredHandle(int handle)
		{
			lock (this)
			{
				return m_handleToValue.ContainsKey(handle);
			}
		}

		internal int GetAcquiredHandle(T handleValue)
		{
			int handle = -1;
			lock (this)
			{
				if (m_valueToHandle.ContainsKey(handleValue))
				{
					handle = m_valueToHandle[handleValue];
				}
				else
				{
					throw new InvalidOperationException(String.Format("A handle for value \"{0}\" had not been acquired.", handleValue.ToString()));
				}
			}
			return handle;
		}

		internal bool HasHandleValue(T handleValue)
		{
			lock (this)
			{
				return m_valueToHandle.ContainsKey(handleValue);
			}
		}

		internal T GetHandleValue(int handle)
		{
			T value = default(T);
			lock (this)
			{
				if (m_handleToValue.ContainsKey(handle))
				{
					value = m_handleToValue[handle];
				}
				else
				{
					throw new InvalidOperationException(String.Format("A handle with value \"{0}\" has not been acquired.", handle));
				}
			}
			return value;
		}
	}
}
