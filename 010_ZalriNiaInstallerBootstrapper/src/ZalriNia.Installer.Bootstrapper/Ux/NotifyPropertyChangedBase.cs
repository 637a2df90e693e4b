using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Utilities.Composition;
using IContainer = ZalriNia.Utilities.Composition.IContainer;

namespace ZalriNia.Installer.Bootstrapper.Ux
{
    /// <summary>
    /// Provides an optimised INotifyPropertyChanged implementation without thread unsafe lambda's
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class NotifyPropertyChangedBase<T> : INotifyPropertyChanged
    {
        protected static Logger.ILogger
            Log = Logger.LogManager.GetLogger("NotifyPropertyChanged");
        /// <summary>
        /// Must be set before any change is raised, because both OnPropertyChanged overloads
        /// resolve IViewHandler from it.
        /// </summary>
        public IContainer Container { get; set; }

        // Explicit event handler backing field
        private PropertyChangedEventHandler _propertyChanged;

        // Explicitly implement +/= operators to get a thread safe 
        //  event handler to keep FxCop happy
        public event PropertyChangedEventHandler PropertyChanged
        {
            // The handler is swapped in with CompareExchange and the loop retries if another
            // thread changed the field in between, so concurrent adds and removes are not lost.
            add
            {
                PropertyChangedEventHandler initial;
                PropertyChangedEventHandler current = _propertyChanged;
                do
                {
                    initial = current;
                    var updated = (PropertyChangedEventHandler)Delegate.Combine(initial, value);
                    current = Interlocked.CompareExchange(ref _propertyChanged, updated, initial);
                } 
                while (current != initial);
            }
            
            remove
            {
                PropertyChangedEventHandler initial;
                PropertyChangedEventHandler current = _propertyChanged;
                do
                {
                    initial = current;
                    var updated = (PropertyChangedEventHandler)Delegate.Remove(initial, value);
                    current = Interlocked.CompareExchange(ref _propertyChanged, updated, initial);
                }
                while (current != initial);
            }
        }

        // Property expression without checking type property
        //  uses a type param instead to identify return type to Func
        protected virtual void OnPropertyChanged<TResult>(Expression<Func<T, TResult>> expression)
        {
            // Only a plain member access such as x => x.Name works. A conversion or a method call
            // in the body makes this cast throw InvalidCastException; a value-type property boxed
            // to object is one case.
            var name = ((MemberExpression)expression.Body).Member.Name;

            // Invoke on the view thread on a thread safe method
            var viewport = Container.Resolve<IViewHandler>();
            // Both overloads hand the notification to the view handler, so handlers are raised
            // through its UI-thread dispatch, not on the caller's thread.
            viewport.InvokeOnUiThread(OnPropertyChangedImpl, name);
        }

        // Property changed handler using just a property name string
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Invoke on the view thread on a thread safe method
            var viewport = Container.Resolve<IViewHandler>();
            viewport.InvokeOnUiThread(OnPropertyChangedImpl, propertyName);
        }

        // Invoke callback using propertyInfo (obtained in the OnPropertyChanged methods above)
        private void OnPropertyChangedImpl(string propertyName)
        {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot cause a NullReferenceException.
            var handler = _propertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));

            //Must notify the wizard to enable/disable Back/Next/Finish buttons in case data entered 
            //in the currently displayed wizard page has become valid or invalid
            WizardController.NotifyPaneChange();
        }
    }
}
