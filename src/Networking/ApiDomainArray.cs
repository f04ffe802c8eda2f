/*
 * Holds a list of base URLs with a current position, so callers can read the current one and step
 * to the next with wraparound.
 */
using System.Linq;

namespace implement.Networking
{
    public class ApiDomainArray
    {
        private string[] _urls;
        public string[] Urls => _urls.ToArray();

        private int _length;
        public int Length => _length;

        private int _currentIndex;
        public int CurrentIndex
        {
            get => _currentIndex;
            // Values at or above Length reset to 0 rather than wrapping, so with Length 3, setting
            // 5 gives 0.
            set => _currentIndex = _length <= value ? 0 : value;
        }

        public ApiDomainArray(params string[] urls)
        {
            _urls = urls;
            _length = _urls.Length;
        }

        public void SetUrls(params string[] urls)
        {
            if (urls == null || urls.Length == 0) return;

            _urls = urls;
            _length = _urls.Length;

            // Keeps the position valid when the new list is shorter.
            if (_length <= CurrentIndex)
                CurrentIndex = 0;
        }

        public string Get(out int currentIndex)
        {
            if (_length <= 0)
            {
                currentIndex = 0;
                return string.Empty;
            }

            currentIndex = _currentIndex;
            return _urls[_currentIndex];
        }

        public string Next(int index, out int nextIndex)
        {
            if (_length <= 0)
            {
                nextIndex = 0;
                return string.Empty;
            }

            // Wraps with modulo, so index 2 of 3 gives 0; CurrentIndex is not changed.
            nextIndex = ++index % _length;
            return _urls[nextIndex];
        }
    }
}
