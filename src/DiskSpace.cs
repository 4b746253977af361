/*
 * Holds a fixed snapshot of the storage needed and available for acquiring a tile set, and derives
 * a shortage flag and a matching error text from it for binding.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Common.ViewModels
{
	public class DiskSpace : INotifyPropertyChanged
	{
		private readonly long spaceNeeded;
		private readonly long spaceAvailable;
		private readonly long totalSpaceNeeded;
		
		public DiskSpace(long spaceNeeded, long spaceAvailable, long totalSpaceNeeded)
		{
			this.spaceNeeded = spaceNeeded;
			this.spaceAvailable = spaceAvailable;
			this.totalSpaceNeeded = totalSpaceNeeded;
		}

		public long SpaceNeeded
		{
			get { return this.spaceNeeded; }
		}

		public long SpaceAvailable
		{
			get { return this.spaceAvailable; }
		}

		public long TotalSpaceNeeded
		{
			get { return this.totalSpaceNeeded; }
		}

		public bool NotEnoughSpace
		{
			get
			{
				// The comparison is strict, so needed 500 and available 500 counts as enough. Only
				// SpaceNeeded is compared; TotalSpaceNeeded plays no part.
				return this.spaceNeeded > this.spaceAvailable;
			}
		}

		public string ErrorMessage
		{
			get
			{
				// Returns null when space suffices. For example, needed 500 and available 300
				// yields text ending "500 required, 300 available", with the raw numbers inserted
				// unformatted.
				if (NotEnoughSpace)
				{
					return string.Format("Not enough storage space to acquire this tile set. {0} required, {1} available", this.SpaceNeeded, this.SpaceAvailable);
				}

				return null;
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion
	}
}
