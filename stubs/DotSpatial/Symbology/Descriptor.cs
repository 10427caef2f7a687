// Stand-in for DotSpatial (DotSpatial.Symbology descriptors), written for this project.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace DotSpatial.Symbology
{
    public interface IDescriptor
    {
        void CopyProperties(object other);
    }

    [Serializable]
    public class Position2D
    {
        public Position2D() { }
        public Position2D(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    [Serializable]
    public class Size2D
    {
        public Size2D() { }
        public Size2D(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    // CopyProperties for every descriptor: clone `source` deeply (BinaryFormatter round trip), then assign
    // each public read/write property of `target` from the clone's property of the same name.
    internal static class Descriptors
    {
        public static void Copy(object target, object source)
        {
            if (target == null || source == null) return;
            if (!target.GetType().IsInstanceOfType(source) && !source.GetType().IsInstanceOfType(target)) return;
            object clone = DeepClone(source);
            var sourceProps = clone.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetSetMethod() == null || p.GetIndexParameters().Length > 0) continue;
                var q = sourceProps.FirstOrDefault(s => s.Name == p.Name && s.GetGetMethod() != null && s.GetIndexParameters().Length == 0);
                if (q == null) continue;
                object value = q.GetValue(clone, null);
                if (value == null ? p.PropertyType.IsValueType : !p.PropertyType.IsInstanceOfType(value)) continue;
                p.SetValue(target, value, null);
            }
        }

        public static T DeepClone<T>(T value) where T : class
        {
            if (value == null) return null;
            try
            {
                var formatter = new BinaryFormatter();
                using (var stream = new MemoryStream())
                {
                    formatter.Serialize(stream, value);
                    stream.Position = 0;
                    return (T)formatter.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return value; // not serializable: shallow copy
            }
        }
    }
}
