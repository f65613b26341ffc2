/*
 * Routes WPF binding validation errors raised under a root element to a validation-state object,
 * setting its HasInputErrors flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    internal static class InputValidationBridge
    {
        /// <summary>
        /// Each error is remembered with the state that was current when it was added. A later
        /// removal updates that same state even if current() now returns another one.
        /// </summary>
        public static void Attach(FrameworkElement root, Func<IInputValidationState> current)
        {
            var errors = new Dictionary<ValidationError, IInputValidationState>();
            Validation.AddErrorHandler(root, delegate(object sender, ValidationErrorEventArgs args)
            {
                IInputValidationState target;
                if (args.Action == ValidationErrorEventAction.Added)
                {
                    target = current();
                    // Errors raised while no state is current are not tracked.
                    if (target == null) return;
                    errors[args.Error] = target;
                }
                else if (!errors.TryGetValue(args.Error, out target)) return;
                else errors.Remove(args.Error);
                // True while any tracked error still maps to this state: with two errors on a
                // state, removing one leaves the flag true.
                target.HasInputErrors = errors.Values.Any(value => value == target);
            });
        }
    }
}
