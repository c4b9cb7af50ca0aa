// Stand-in for the DataAnnotationsValidator package, which the NuGet registry here does not serve.
// It holds only what the project calls: TryValidateObjectRecursive, on the framework's Validator.
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace DataAnnotationsValidator;

public class DataAnnotationsValidator
{
    /// <summary>
    /// Validates every annotated property of the object, then those of the objects it holds
    /// (collections item by item). Returns true when nothing failed.
    /// </summary>
    public bool TryValidateObjectRecursive<T>(T obj, List<ValidationResult> results)
    {
        return TryValidate(obj, results, new HashSet<object>(ReferenceEqualityComparer.Instance));
    }

    private static bool TryValidate(object obj, List<ValidationResult> results, HashSet<object> visited)
    {
        if (obj == null || !visited.Add(obj))
            return true;

        bool valid = Validator.TryValidateObject(obj, new ValidationContext(obj), results, true);

        foreach (var property in obj.GetType().GetProperties())
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0)
                continue;
            var value = property.GetValue(obj);
            if (value == null || value is string || value.GetType().IsValueType)
                continue;

            var children = value is IEnumerable items ? items.Cast<object>() : [value];
            foreach (var child in children)
            {
                if (child == null || child is string || child.GetType().IsValueType)
                    continue;
                valid &= TryValidate(child, results, visited);
            }
        }

        return valid;
    }
}
