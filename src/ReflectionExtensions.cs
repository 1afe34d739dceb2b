using System.Reflection;

namespace Melnoren.Apis;

internal static class ReflectionExtensions
{
    /// <summary>
    /// Check xem đây có phải là class con cháu của một lớp nào đó.
    /// VD: Lệnh typeof(MyController).IsBasedOn(typeof(Controller)) sẽ trả về True nếu lớp MyController kế thừa hoặc cháu chắt gì đó Controller.
    /// </summary>
    public static bool IsBasedOn(this Type type, Type otherType)
    {
        // An open generic such as List<> cannot be tested with IsAssignableFrom, so those go
        // through a walk of interfaces and base types.
        return otherType.IsGenericTypeDefinition ? type.IsAssignableToGenericTypeDefinition(otherType) : otherType.IsAssignableFrom(type);
    }

    /// <summary>
    /// Một hàm mở rộng cho Reflection check rằng một lớp Type có kế thừa từ một Generic Type nào đó hay không
    /// </summary>
    /// <param name="type">Lớp đang check</param>
    /// <param name="genericType">Kiểu generic</param>
    private static bool IsAssignableToGenericTypeDefinition(this Type type, Type genericType)
    {
        // Closed generic interfaces are compared by their definitions; GetInterfaces already
        // includes those inherited from base types.
        foreach (var interfaceType in type.GetInterfaces())
        {
            if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == genericType)
            {
                return true;
            }
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
        {
            return true;
        }

        // Reaching object, or an interface whose BaseType is null, ends the recursion with false.
        if (type.BaseType is null) return false;

        return type.BaseType.IsAssignableToGenericTypeDefinition(genericType);
    }

    public static bool HasAttribute(this Type type, Type attributeType)
    {
        // Attributes on base classes count as well because inherit is true.
        return type.IsDefined(attributeType, inherit: true);
    }

    public static bool HasAttribute<T>(this Type type) where T : Attribute
    {
        return type.HasAttribute(typeof(T));
    }

    public static bool HasAttribute<T>(this Type type, Func<T, bool> predicate) where T : Attribute
    {
        return type.GetCustomAttributes<T>(inherit: true).Any(predicate);
    }
}
