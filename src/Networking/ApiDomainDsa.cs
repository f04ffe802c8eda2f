/*
 * Holds one on/off flag that starts off and can be set directly or flipped with Invert.
 */
namespace implement.Networking
{
    public class ApiDomainDsa
    {
        private bool _use = false;
        public bool Use
        {
            get { return _use; }
            set { _use = value; }
        }

        public void Invert()
        {
            _use = !_use;
        }
    }
}
