namespace LormeLix
{
    /// <summary>
    /// A receiver found on the network or saved as a favourite.
    /// </summary>
    public class Host : Notifier
    {
        private string _name;
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        private string _ipv4;
        public string IPv4
        {
            get => _ipv4;
            set => SetField(ref _ipv4, value);
        }

        private ushort _port;
        public ushort Port
        {
            get => _port;
            set => SetField(ref _port, value);
        }

        private string _uid;
        public string Uid
        {
            get => _uid;
            set => SetField(ref _uid, value);
        }

        private bool _isFavorite;
        public bool IsFavorite
        {
            get => _isFavorite;
            set => SetField(ref _isFavorite, value);
        }

        /// <summary>
        /// Which discovery path found the host; logged only.
        /// </summary>
        public string IPSource { get; set; }
    }
}
