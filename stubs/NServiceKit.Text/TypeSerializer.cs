// Stand-in for NServiceKit.Text (TypeSerializer): hands on to ServiceStack.Text's JSV serializer.
namespace NServiceKit.Text
{
    public static class TypeSerializer
    {
        public static string SerializeToString<T>(T value)
        {
            // A value that is already a string is returned as it is: the view models store a serialized map
            // under "WorkflowArgs" and read it back as a map.
            if (value is string text)
            {
                return text;
            }

            return ServiceStack.Text.TypeSerializer.SerializeToString(value);
        }

        public static T DeserializeFromString<T>(string value)
        {
            return ServiceStack.Text.TypeSerializer.DeserializeFromString<T>(value);
        }
    }
}
