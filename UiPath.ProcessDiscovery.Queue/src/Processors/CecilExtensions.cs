/*
 * Builds a reflection-style assembly-qualified name from a Mono.Cecil type reference, so that
 * types seen through Cecil metadata can be compared as text. GetFullName supplies the type part,
 * joining nested types with '+' and dropping generic arguments. GetAssemblyQualifiedName then adds
 * those arguments recursively in double brackets, followed by the assembly of the reference's
 * scope. For List<int> this gives System.Collections.Generic.List`1[[System.Int32, asm]], asm.
 */
namespace UiPath.ProcessDiscovery.Queue.Processors
{
    using System.Linq;

    using Mono.Cecil;
    using System.Text;

    internal static class CecilExtensions
    {
        public static string GetAssemblyQualifiedName(this TypeReference typeRef)
        {
            var sb = new StringBuilder();
            sb.Append(GetFullName(typeRef));
            if (typeRef is GenericInstanceType git)
            {
                sb.Append("[" + string.Join(",", git.GenericArguments.Select(x => "[" + x.GetAssemblyQualifiedName() + "]")) + "]");
            }

            // A scope of any other kind, such as a module reference, adds no assembly part.
            switch (typeRef.Scope)
            {
                case AssemblyNameReference reference:
                    sb.Append(", " + reference.FullName);
                    break;
                case ModuleDefinition definition:
                    sb.Append(", " + definition.Assembly.FullName);
                    break;
            }

            return sb.ToString();
        }

        private static string GetFullName(TypeReference typeRef)
            => typeRef switch
            {
                var x when x.IsNested => $"{typeRef.DeclaringType.FullName}+{typeRef.Name}",
                var x when x.IsGenericInstance => GetFullName(((GenericInstanceType) typeRef).ElementType),
                _ => typeRef.FullName
            };
    }
}
