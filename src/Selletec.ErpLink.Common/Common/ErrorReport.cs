using System.Collections.Generic;

namespace Selletec.ErpLink.Common
{
    /// <summary>
    /// Collects the errors of a run that did not stop it, to be reported at its end.
    /// </summary>
    public class ErrorReport
    {
        #region Fields

        private readonly List<string> _messages = new List<string>();

        #endregion

        #region Properties

        /// <summary>
        /// Returns a read-only wrapper over the list, so messages can only be added through Add.
        /// </summary>
        public IList<string> Messages => _messages.AsReadOnly();

        #endregion

        #region Public Methods

        public void Add(string message)
        {
            _messages.Add(message);
        }

        #endregion
    }
}
