// Stand-in for NServiceKit.Text (TypeSerializer): hands on to ServiceStack.Text's JSV serializer.
namespace NServiceKit.Text
{
    public static class TypeSerializer
    {
        public static string SerializeToString<T>(T value)
        {
            return ServiceStack.Text.TypeSerializer.SerializeToString(value);
        }

        public static T DeserializeFromString<T>(string value)
        {
            return ServiceStack.Text.TypeSerializer.DeserializeFromString<T>(value);
        }
    }
}
