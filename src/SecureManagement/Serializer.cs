/*
 * Converts objects to and from byte arrays with BinaryFormatter. Null input, empty input and
 * SerializationException each produce null, with an error logged. Any other exception is logged as
 * fatal and rethrown. Deserialize attaches OwnTypesBinder, so every type named in the stream goes
 * through that binder before an object is built.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NLog;
using Ionic.Zip;
using System.Security.Cryptography;


namespace SecureManagement
{
    public static class Serializer
    {
        public static Logger serializerLog = LogManager.GetCurrentClassLogger();

        public static byte[] Serialize(object obj)
        {
            if (obj == null)
            {
                serializerLog.Error("Object is null");
                return null;
            }
            BinaryFormatter binFormatter = new BinaryFormatter();

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    binFormatter.Serialize(memStream, obj);
                    // ToArray returns only the bytes written, not the stream's whole buffer.
                    return memStream.ToArray();
                }
            }
            catch (SerializationException e)
            {
                serializerLog.Error("Serialization exception: " + e.ToString());
                return null;
            }
            catch (Exception e)
            {
                serializerLog.Fatal("Serialization exception: " + e.ToString());
                throw e;
            }
        }

        public static object Deserialize(byte[] binaryData)
        {
            if ((binaryData == null) || (binaryData.Length == 0))
            {
                serializerLog.Error("Stream is null or empty");
                return null;
            }
            BinaryFormatter binFormatter = new BinaryFormatter();
            // A fresh formatter is created on each call, so the binder is attached before every
            // Deserialize and is never shared between calls.
            binFormatter.Binder = new OwnTypesBinder();
             try
             {
                 using (MemoryStream memStream = new MemoryStream(binaryData))
                 {
                     return binFormatter.Deserialize(memStream);
                 }
             }
             catch (SerializationException e)
             {
                 serializerLog.Error("Deserialization exception: " + e.ToString());
                 // When the binder rejects a type, it throws SerializationException, so a
                 // disallowed type ends here as a null result instead of an exception.
                 return null;
             }
             catch (Exception e)
             {
                 serializerLog.Fatal("Deserialization exception: " + e.ToString());
                 throw e;
             }
        }

        /// <summary>
        /// Resolves only this library's own types, so the bytes of a peer can build no other object.
        /// </summary>
        private class OwnTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var ownAssembly = typeof(Serializer).Assembly;
                // Compares only the simple assembly name, so version, culture and key token in the
                // stream are ignored. GetType returns null for a type name that this assembly does
                // not contain.
                Type type = new System.Reflection.AssemblyName(assemblyName).Name == ownAssembly.GetName().Name ? ownAssembly.GetType(typeName) : null;
                // Both a foreign assembly and an unknown type name end here.
                if (type == null)
                    throw new SerializationException("Type not allowed: " + typeName + ", " + assemblyName);
                return type;
            }
        }
    }
}
