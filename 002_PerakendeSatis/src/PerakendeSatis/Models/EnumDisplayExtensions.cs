using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace PerakendeSatis.Models;

/// <summary>Reads an enum member's [Display(Name)] text, or its name when it has none.</summary>
public static class EnumDisplayExtensions
{
    public static string GetDisplayName(this Enum value)
    {
        var name = value.ToString();
        var display = value.GetType().GetField(name)?.GetCustomAttribute<DisplayAttribute>();
        return display?.GetName() ?? name;
    }
}
