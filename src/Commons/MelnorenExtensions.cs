using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Melnoren.Commons;

public static class MelnorenExtensions
{
    #region Strings

    public static bool IsStringEmpty(this string? value) => string.IsNullOrWhiteSpace(value);

    public static bool IsStringNotEmpty(this string? value) => !value.IsStringEmpty();

    /// <summary>
    /// Gives the fallback when the value is null, empty or blank.
    /// </summary>
    public static string Or(this string? value, string fallback) => value.IsStringEmpty() ? fallback : value!;

    /// <summary>
    /// Turns Vietnamese text into unaccented text ("Điện thoại" gives "Dien thoai"), lower-cased
    /// when asked, so searches match with or without accents.
    /// </summary>
    public static string ViToEn(this string? value, bool lower = false)
    {
        var text = new StringBuilder();
        foreach (var c in (value ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            text.Append(c switch { 'đ' => 'd', 'Đ' => 'D', _ => c });
        }
        var result = text.ToString().Normalize(NormalizationForm.FormC);
        return lower ? result.ToLowerInvariant() : result;
    }

    /// <summary>
    /// Collapses every run of white space into one space.
    /// </summary>
    public static string NormalizeString(this string? value) => Regex.Replace(value ?? string.Empty, @"\s+", " ");

    /// <summary>
    /// True unless the value is a non-empty 24-hex ObjectId.
    /// </summary>
    public static bool IsObjectIdEmpty(this string? value) => !ObjectId.TryParse(value, out var id) || id == ObjectId.Empty;

    /// <summary>
    /// Makes a type name regular for collection, index and code names: the generic arity is
    /// dropped and words are joined by underscores, so "CodeGenerate" gives "code_generate".
    /// </summary>
    public static string ToRegular(this string value)
    {
        var name = value.Split('`')[0];
        return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant();
    }

    public static string ToRegular<T>() => typeof(T).Name.ToRegular();

    public static int GetInt32(this string? value, int fallback) => int.TryParse(value, out var number) ? number : fallback;

    #endregion

    #region Expressions

    /// <summary>
    /// Joins two conditions into one lambda over the first one's parameter, so MongoDB's LINQ
    /// provider can translate the result (it cannot translate Invoke).
    /// </summary>
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        => Combine(left, right, Expression.AndAlso);

    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        => Combine(left, right, Expression.OrElse);

    private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right,
        Func<Expression, Expression, BinaryExpression> merge)
    {
        var parameter = left.Parameters[0];
        var body = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
        return Expression.Lambda<Func<T, bool>>(merge(left.Body, body), parameter);
    }

    private class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
    }

    /// <summary>
    /// The property a lambda such as x => x.Category selects, or null when it selects anything
    /// else.
    /// </summary>
    public static PropertyInfo? GetPropertyInfo<T, TProperty>(this Expression<Func<T, TProperty>> expression)
    {
        var body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : expression.Body;
        return (body as MemberExpression)?.Member as PropertyInfo;
    }

    #endregion

    public static async Task<List<T>> ToListAsync<T>(this Task<IAsyncCursor<T>> cursor, CancellationToken token = default)
    {
        return await (await cursor).ToListAsync(token);
    }
}
