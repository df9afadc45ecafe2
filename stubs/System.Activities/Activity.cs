// Stand-in for System.Activities (the .NET Framework's workflow engine, not in Mono): the activity
// model that the executor and its workflows use, with the real public signatures.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Markup;
using System.Xaml;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/netfx/2009/xaml/activities", "System.Activities")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/netfx/2009/xaml/activities", "System.Activities.Statements")]

namespace System.Activities
{
    public enum ActivityInstanceState { Executing, Closed, Canceled, Faulted }

    public enum UnhandledExceptionAction { Abort, Cancel, Terminate }

    public abstract class Activity
    {
        protected Activity()
        {
            DisplayName = GetType().Name;
        }

        public string DisplayName { get; set; }

        /// <summary>
        /// The activity's place in the tree, such as "1.2", given when a workflow runs.
        /// </summary>
        public string Id { get; internal set; }

        internal virtual IEnumerable<Activity> GetChildren() => Enumerable.Empty<Activity>();

        internal virtual IEnumerable<Variable> GetVariables() => Enumerable.Empty<Variable>();

        /// <summary>
        /// Runs the activity's own work; the engine tracks and runs the children that it hands back.
        /// </summary>
        internal virtual void Run(CodeActivityContext context) { }
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal override void Run(CodeActivityContext context) => Execute(context);
    }

    public sealed class CodeActivityContext
    {
        internal CodeActivityContext() { }
    }

    public sealed class DynamicActivity : Activity
    {
        Activity _body;

        public string Name { get; set; }

        public KeyedCollection<string, DynamicActivityProperty> Properties { get; } = new PropertyCollection();

        public Func<Activity> Implementation { get; set; }

        internal override IEnumerable<Activity> GetChildren()
        {
            if (_body == null && Implementation != null)
                _body = Implementation();
            return _body == null ? Enumerable.Empty<Activity>() : new[] { _body };
        }

        class PropertyCollection : KeyedCollection<string, DynamicActivityProperty>
        {
            protected override string GetKeyForItem(DynamicActivityProperty item) => item.Name;
        }
    }

    public class DynamicActivityProperty
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
    }

    public abstract class Variable
    {
        internal Variable() { }

        public string Name { get; set; }

        internal abstract object DefaultValue { get; }
    }

    public sealed class Variable<T> : Variable
    {
        internal override object DefaultValue => default(T);
    }

    /// <summary>
    /// An argument holds a plain value in this stand-in: there are no expressions.
    /// </summary>
    public abstract class Argument
    {
        internal Argument() { }

        internal object Value { get; set; }
    }

    public abstract class InArgument : Argument { }

    public sealed class InArgument<T> : InArgument
    {
        public InArgument() { }

        public InArgument(T constValue)
        {
            Value = constValue;
        }

        public static implicit operator InArgument<T>(T constValue) => new InArgument<T>(constValue);
    }

    public abstract class OutArgument : Argument { }

    public sealed class OutArgument<T> : OutArgument { }

    public abstract class InOutArgument : Argument { }

    public sealed class InOutArgument<T> : InOutArgument { }

    /// <summary>
    /// Reads an in argument written as text in XAML, such as Text="Hello", as a value of type T.
    /// It is set on the property: Mono's XAML reader gives a type's converter no context to
    /// tell the argument's type from.
    /// </summary>
    class InArgumentConverter<T> : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return new InArgument<T>((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(context, culture, value));
        }
    }

    public class WorkflowIdentity
    {
        public string Name { get; set; }
    }

    public static class WorkflowInspectionServices
    {
        public static IEnumerable<Activity> GetActivities(Activity activity) => activity.GetChildren();
    }
}

namespace System.Activities.Statements
{
    [ContentProperty("Activities")]
    public sealed class Sequence : Activity
    {
        public Collection<Variable> Variables { get; } = new Collection<Variable>();

        public Collection<Activity> Activities { get; } = new Collection<Activity>();

        internal override IEnumerable<Activity> GetChildren() => Activities;

        internal override IEnumerable<Variable> GetVariables() => Variables;
    }

    /// <summary>
    /// Writes its text to the console.
    /// </summary>
    public sealed class WriteLine : CodeActivity
    {
        [TypeConverter(typeof(InArgumentConverter<string>))]
        public InArgument<string> Text { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            Console.Out.WriteLine((string)Text?.Value);
        }
    }
}

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        /// <summary>
        /// The stand-in reads plain activity trees, so the reader is handed on as it is.
        /// </summary>
        public static XamlReader CreateReader(XamlReader innerReader) => innerReader;

        public static Activity Load(XamlReader xamlReader) => (Activity)XamlServices.Load(xamlReader);
    }
}
