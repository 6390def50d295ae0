/*
 * Links one client handle to its service subscription id and forwards change signals from the data
 * access service to the notifier for its update rate. A signal that arrives before any notifier is
 * attached is remembered and replayed when the notifier is set.
 */
namespace UAWrapper.RuntimeServer
{
	internal class RuntimeClientSubscriptionItem : IDataAccessNotification
	{
		/// <summary>
		/// Set by the first change signal and never cleared. It lets the Notifier setter replay a
		/// signal that came in while no notifier was attached.
		/// </summary>
		private bool m_hasReceivedOneOrMoreNotification = false;

		private int m_runtimeClientHandle;
		private AbstractSubscriptionItemId m_clientSubscriptionItemId;

		/// <summary>
		/// Stays -1 until AddItems stores the rate revised by the service.
		/// </summary>
		private int m_updateRate = -1;
		private RuntimeClientSubscriptionNotifier m_notifier;

		internal RuntimeClientSubscriptionItem(int runtimeClientHandle)
		{
			m_runtimeClientHandle = runtimeClientHandle;
		}

		internal int RuntimeClientHandle
		{
			get { return m_runtimeClientHandle; }
		}

		internal AbstractSubscriptionItemId ClientSubscriptionItemId
		{
			get { return m_clientSubscriptionItemId; }
			set { m_clientSubscriptionItemId = value; }
		}

		internal int UpdateRate
		{
			get { return m_updateRate; }
			set { m_updateRate = value; }
		}

		internal RuntimeClientSubscriptionNotifier Notifier
		{
			get
			{
				return m_notifier;
			}
			set
			{
				m_notifier = value;

				// if the subscription item already has received any notifications
				// then emit an immediate notification collection.
				if (m_hasReceivedOneOrMoreNotification)
				{
					NotifyChangedProcessValues(null);
				}
			}
		}
 
		public void OnProcessValueChanged()
		{
			m_hasReceivedOneOrMoreNotification = true;
			NotifyChangedProcessValues(null);
		}

		/// <summary>
		/// Takes an unused object argument and does nothing while no notifier is attached.
		/// </summary>
		private void NotifyChangedProcessValues(object dummy)
		{
			if (m_notifier != null)
			{
				m_notifier.OnProcessValueChanged(this);
			}
		}
	}
}
