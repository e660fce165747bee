/*
 * Runs every validation rule on each data-bound local property of a dependency object and of all
 * its logical descendants, and checks each rule against the property's current value. Failing
 * bindings are marked invalid so WPF shows their errors. The result is false if any rule anywhere
 * fails. The walk does not stop at the first failure, so every invalid field gets marked.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace Selriza.WPF.Helpers
{
    public class ValidationChecker
    {
        public static bool IsValid(DependencyObject parent)
        {
            bool isValid = true;

            // Validate all the bindings on the parent
            var localValues = parent.GetLocalValueEnumerator();

            // The enumerator yields only properties that have a local value, and a binding set
            // directly on the element is one of these.
            while (localValues.MoveNext())
            {
                var localValue = localValues.Current;

                if (BindingOperations.IsDataBound(parent, localValue.Property))
                {
                    var binding = BindingOperations.GetBinding(parent, localValue.Property);
                    if (binding == null)
                        continue;

                    foreach (var rule in binding.ValidationRules)
                    {
                        // The rule gets the target's current value and a null culture.
                        ValidationResult result = rule.Validate(parent.GetValue(localValue.Property), null);

                        if (!result.IsValid)
                        {
                            BindingExpression expression = BindingOperations.GetBindingExpression(parent, localValue.Property);
                            // MarkInvalid attaches the error to the binding expression, which
                            // turns Validation.HasError on for the element.
                            Validation.MarkInvalid(expression, new ValidationError(rule, expression, result.ErrorContent, null));
                            isValid = false;
                        }
                    }
                }
            }

            // Validate all the bindings on the children
            foreach (object childobj in LogicalTreeHelper.GetChildren(parent))
            {
                // Logical children can be plain objects such as strings, and these have no
                // bindings to check.
                if (childobj is DependencyObject)
                {
                    DependencyObject child = (DependencyObject)childobj;

                    // Sibling checks go on after a failure, because the result is only ANDed in
                    // here.
                    if (!IsValid(child))
                    {
                        isValid = false;
                    }
                }
            }

            return isValid;
        }
    }
}
