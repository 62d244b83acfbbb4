/*
 * Holds one lineup channel: its id, name, virtual number and hour offset are fixed at
 * construction, while Found and OriginalDisplayName start unset and are filled in later.
 */
using System;

namespace OrbGuider
{
    class Channel
    {
        string _id;
        string _name;
        int _virtualNumber;
        int _offset;
        bool _found;

        public Channel(string id, string name, int virtualNumber, int offset)
        {
            _id = id;
            _name = name;
            _virtualNumber = virtualNumber;
            _offset = offset;
            _found = false;
        }

        public String Id
        {
            get { return _id; }
        }

        public String Name
        {
            get { return _name; }
        }

        public int VirtualNumber
        {
            get { return _virtualNumber; }
        }

        public int Offset
        {
            get { return _offset; }
        }

        /// <summary>
        /// True once a guide channel with this id was seen; unfound channels later get placeholder
        /// entries.
        /// </summary>
        public bool Found
        {
            get { return _found; }
            set { _found = value; }
        }

        /// <summary>
        /// Display-name text before its last space, kept only for provider-tagged names.
        /// </summary>
        string _originalDisplayName;
        public string OriginalDisplayName
        {
            get { return _originalDisplayName; }
            set { _originalDisplayName = value; }
        }
    }
}
