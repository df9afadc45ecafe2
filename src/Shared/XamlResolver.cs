using System;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Xaml;

namespace UiPath.Shared.Activities
{
    /// <summary>
    /// The schema context that workflows are read with: it finds the types of every assembly
    /// loaded in the program, the installed activity packages among them.
    /// </summary>
    public class XamlResolver : XamlSchemaContext
    {
        /// <summary>
        /// A generic type, such as Variable with x:TypeArguments, that the base context does not
        /// know is looked up in the CLR namespaces that the loaded assemblies map to the XAML
        /// namespace.
        /// </summary>
        protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
        {
            var type = base.GetXamlType(xamlNamespace, name, typeArguments);
            if ((type != null && !type.IsUnknown) || typeArguments == null || typeArguments.Length == 0)
                return type;

            var generic = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly => assembly.GetCustomAttributes<XmlnsDefinitionAttribute>()
                    .Where(definition => definition.XmlNamespace == xamlNamespace)
                    .Select(definition => assembly.GetType(definition.ClrNamespace + "." + name + "`" + typeArguments.Length)))
                .FirstOrDefault(candidate => candidate != null);

            return generic == null ? type : GetXamlType(generic.MakeGenericType(typeArguments.Select(argument => argument.UnderlyingType).ToArray()));
        }
    }
}
