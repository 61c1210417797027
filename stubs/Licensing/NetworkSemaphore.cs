// Stand-in for com.softwarekey.Client.Licensing.Network.NetworkSemaphore: floating seats kept as
// lock files in a shared directory, one file a seat.
using System;
using System.IO;
using System.Threading;

namespace com.softwarekey.Client.Licensing.Network
{
    /// <summary>
    /// Keeps floating seats as files named prefix, index and .seat in a shared directory. Open
    /// claims the first index whose file it can create new. Close deletes the held file and
    /// disposes the timer. The optional timer raises Invalid once the held file has gone. Search
    /// only calls Open and reports the outcome through SearchCompleted.
    /// </summary>
    public class SearchCompletedEventArgs : EventArgs
    {
        public SearchCompletedEventArgs(bool seatOpened)
        {
            SeatOpened = seatOpened;
        }

        public bool SeatOpened { get; private set; }
    }

    public class NetworkSemaphore
    {
        public delegate void InvalidEventHandler(object sender, EventArgs e);

        /// <summary>Raised when the seat this semaphore held is lost.</summary>
        public event InvalidEventHandler Invalid;

        public event EventHandler<SearchCompletedEventArgs> SearchCompleted;

        private string _sDirectory;
        private string _sPrefix;
        private int _iSeats;
        private string _sSeatFile = null;
        private Timer _checkTimer;

        /// <param name="directory">Where the seat files are kept</param>
        /// <param name="prefix">Start of each seat file's name</param>
        /// <param name="seats">Seats the license grants</param>
        /// <param name="checkSeat">Whether the held seat is checked every checkSeconds</param>
        /// <param name="checkSeconds">Seconds between checks</param>
        /// <param name="searchWhenFull">Unused: a search is always allowed</param>
        public NetworkSemaphore(string directory, string prefix, int seats, bool checkSeat, int checkSeconds, bool searchWhenFull)
        {
            _sDirectory = directory;
            _sPrefix = prefix;
            _iSeats = seats;
            LastError = new LicenseError(0, "", null);
            if (checkSeat)
            {
                _checkTimer = new Timer(CheckSeat, null, checkSeconds * 1000, checkSeconds * 1000);
            }
        }

        public LicenseError LastError { get; private set; }

        public bool IsValid
        {
            get
            {
                return _sSeatFile != null && File.Exists(_sSeatFile);
            }
        }

        public int SeatsAvailable
        {
            get
            {
                return Math.Max(0, _iSeats - Directory.GetFiles(_sDirectory, _sPrefix + "*.seat").Length);
            }
        }

        /// <summary>
        /// Takes the first free seat.
        /// </summary>
        public bool Open()
        {
            if (IsValid)
            {
                return true;
            }
            for (int i = 0; i < _iSeats; i++)
            {
                string sFile = Path.Combine(_sDirectory, _sPrefix + i + ".seat");
                try
                {
                    using (FileStream stream = new FileStream(sFile, FileMode.CreateNew))
                    {
                    }
                    _sSeatFile = sFile;
                    LastError = new LicenseError(0, "", null);
                    return true;
                }
                catch (IOException)
                {
                }
            }
            LastError = new LicenseError(LicenseError.NoSeatAvailable, "All " + _iSeats + " seats are in use.", null);
            return false;
        }

        public void Search()
        {
            bool bOpened = Open();
            if (SearchCompleted != null)
            {
                SearchCompleted(this, new SearchCompletedEventArgs(bOpened));
            }
        }

        public void Close()
        {
            if (_checkTimer != null)
            {
                _checkTimer.Dispose();
            }
            if (_sSeatFile != null)
            {
                File.Delete(_sSeatFile);
                _sSeatFile = null;
            }
        }

        private void CheckSeat(object state)
        {
            if (_sSeatFile != null && !File.Exists(_sSeatFile) && Invalid != null)
            {
                Invalid(this, EventArgs.Empty);
            }
        }
    }
}
