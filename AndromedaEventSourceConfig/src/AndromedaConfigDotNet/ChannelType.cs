/*
 * Defines a closed set of channel kinds, each an integer index paired with a display name, with
 * exactly two instances created through the private constructor. PossibleTypes builds an
 * index-keyed lookup of both instances on first read, and GetByIndex resolves stored numbers
 * through it.
 */
using System.Collections.Generic;

namespace AndromedaConfigDotNet
{
    public class ChannelType
    {
        private static ChannelType _gprs = new ChannelType(5, "GPRS");
        private static ChannelType _ethernet = new ChannelType(4, "Ethernet");

        /// <summary>
        /// Null until PossibleTypes is first read, then holds the two entries keyed by their
        /// indices 4 and 5.
        /// </summary>
        private static Dictionary<int, ChannelType> _possibleTypes;
        private int _index;
        private string _name;

        public int Index
        {
            get { return _index; }
        }
        public string Name
        {
            get { return _name; }
        }

       private ChannelType(int index,string name)
        {
            _index = index;
            _name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        public static Dictionary<int, ChannelType> PossibleTypes
        {
            get
            {
                // Filled before it is published, so no thread sees it half filled.
                if (_possibleTypes == null)
                {
                    var types = new Dictionary<int, ChannelType>();
                    types.Add(_ethernet.Index, _ethernet);
                    types.Add(_gprs.Index, _gprs);
                    _possibleTypes = types;
                }
                return _possibleTypes;
            }
        }
        /// <summary>
        /// Any index outside the lookup, for example 0 or 7, yields GPRS, the same instance Default
        /// returns, so callers never get null.
        /// </summary>
        public static ChannelType GetByIndex(int index)
        {
            if (PossibleTypes.ContainsKey(index))
            {
                return PossibleTypes[index];
            }
            return ChannelType.GPRS;
        }

        public static ChannelType Default
        {
            get { return GPRS; }
        }
        public static ChannelType Ethernet
        {
            get { return _ethernet; }
        }
        public static ChannelType GPRS
        {
            get { return _gprs; }
        }
    }
}
