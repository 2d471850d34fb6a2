/*
 * Base class for the view models. It implements INotifyPropertyChanged and lets subclasses name a
 * property through a lambda such as p => p.IsSelected instead of a string, with T being the
 * subclass so the lambda is typed to it.
 */
using BravaRex.Common;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace BctUi.ViewModels
{
    public abstract class ViewModelBase<T> : INotifyPropertyChanged
    {
        public delegate void UpdateDelegate();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs the optional update first so listeners read the new value, then raises the change
        /// for propertyName even when no delegate was given.
        /// </summary>
        public void UpdateValue( UpdateDelegate updateDelegate, string propertyName )
        {
            if( updateDelegate != null )
            {
                updateDelegate();
            }
            NotifyPropertyChanged( propertyName );
        }

        public string PropName( Expression<Func<T, object>> exp )
        {
            return GetPropertyName( exp );
        }
 
        protected string GetPropertyName( Expression<Func<T, object>> exp )
        {
            try
            {
                // A Func<T, object> boxes value-type properties, so x => x.Timeout arrives as
                // Convert(x.Timeout); the unary node is unwrapped to reach the member.
                UnaryExpression ue = exp.Body as UnaryExpression;
                MemberExpression me = null;
                if( ue == null )
                {
                    me = exp.Body as MemberExpression;
                }
                else
                {
                    me = ue.Operand as MemberExpression;
                }
                // Method calls and fields give no property, and the result is then an empty name.
                if( me == null )
                {
                    Log.LogError( "Error finding property name from expression" );
                    return string.Empty;
                }

                PropertyInfo prp = me.Member as PropertyInfo;
                if( me != null && prp != null )
                {
                    return prp.Name;
                }
            }
            catch( Exception e )
            {
                Log.LogError( e + "Exception reflecting out property" );
            }
            return string.Empty;
        }

        protected void NotifyPropertyChanged( Expression<Func<T, object>> exp )
        {
            string propertyName = GetPropertyName( exp );
            NotifyPropertyChanged( propertyName );
        }

        protected void NotifyPropertyChanged( String propertyName )
        {
            if( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }
    }
}
