using BravaRex.Common;
using BctCore;
using BctCore.DataStructures;
using BctCore.Interfaces;

using System.Collections.Generic;

namespace BctUi.ViewModels
{
    /// <summary>
    /// MSR ViewModel.
    /// </summary>
    public class MsrViewModel : ViewModelBase<MsrViewModel>
    {
        #region Private Fields

        /// <summary>
        /// The msr model.
        /// </summary>
        private IMsrModel msrModel;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MsrViewModel"/> class.
        /// </summary>
        public MsrViewModel()
            : this(IoC.Resolve<IMsrModel>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MsrViewModel"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public MsrViewModel(IMsrModel model)
        {
            this.msrModel = model;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets or sets the MSR items.
        /// </summary>
        /// <value>
        /// The MSR items.
        /// </value>
        public List<MsrItem> MsrItems { get; private set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // Both asserts must hold before the loop, which enumerates the model's item list
            // directly.
            Contract.Assert(this.msrModel != null, "Msr Model should never be null");
            Contract.Assert(this.msrModel.MsrItems != null, "Item list for msr model should never be null");

            // A fresh list is built on every call, so calling Initialize again replaces the
            // earlier list rather than appending to it.
            this.MsrItems = new List<MsrItem>();
            foreach (MsrItem msrItem in this.msrModel.MsrItems)
            {
                // Shows the value in hex with an "h" suffix, then in decimal; for example 26
                // becomes "1ah (26)". The model's items are updated in place, so the text is also
                // visible through the model.
                msrItem.DisplayValue = string.Format("{0:x}h ({0})", msrItem.Value);
                this.MsrItems.Add(msrItem);
            }
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Title, message and image source for a message shown on the system view.
    /// </summary>
    public struct SystemViewMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string ImageSource { get; set; }
    }
}
