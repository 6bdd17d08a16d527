using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using loginManagerUtils;

namespace loginManagerCore
{
    public static class XmlSerialization
    {
        /// <summary>
        /// Writes an encrypted XML file contain the contents of an object
        /// that can be serialized
        /// </summary>
        /// <typeparam name="T">The XML serializable object</typeparam>
        /// <param name="filePath">The file path of the XML file</param>
        /// <param name="objectToWrite">The object to serialize</param>
        /// <param name="append">If should append to file</param>
        public static void WriteToXmlFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            if (filePath == null)
            {
                return;
            }
            //Open the XML file stream for writing
            FileStream file = null;
            try
            {
                file = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite);
                
                //serialize the object to the xml document
                WriteToXmlStream<T>(file, objectToWrite);
            }
            catch (System.InvalidOperationException)
            {
                //if there was an XML format error just delete the file
                if (file != null)
                    file.Close();
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            finally
            {
                if (file != null)
                    file.Close();
            }
        }

        /// <summary>
        /// Writes an encrypted XML stream contain the contents of an object
        /// that can be serialized
        /// </summary>
        /// <typeparam name="T">The XML serializable object</typeparam>
        /// <param name="writer">The stream object</param>
        /// <param name="objectToWrite">The object to serialize</param>
        public static void WriteToXmlStream<T>(Stream writer, T objectToWrite) where T : new()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                //first serialize to a memory stream
                MemoryStream memStream = new MemoryStream();
                //need to serialize the object to the stream
                serializer.Serialize(memStream, objectToWrite);
                memStream.Flush();
                memStream.Seek(0, SeekOrigin.Begin);

                //now write out that stream (encrypted) to the output XML file stream
                encryptStream(memStream, writer);
            }
            catch (System.InvalidOperationException e)
            {
                //if there was an XML format error close the stream and pass the error on
                if (writer != null)
                    writer.Close();
                throw e; 
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
        private static void encryptStream(MemoryStream inputXmlStream, Stream outputStream)
        {
            //get the  provider
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            //generate the provider key pair for this salt value
            string salt = getSalt();
            provider.Key = Encoding.ASCII.GetBytes(salt);
            provider.IV = Encoding.ASCII.GetBytes(salt);

            //read the xml data from the input stream
            StreamReader reader = new StreamReader(inputXmlStream);
            string inputXmlData = reader.ReadToEnd();
            reader.Close();
            inputXmlStream.Close();

            //convert the xml data to bytes
            byte[] inputBytes = Encoding.UTF8.GetBytes(inputXmlData);
            //write the xml data to the crypto stream
            CryptoStream cs = new CryptoStream(outputStream, provider.CreateEncryptor(), CryptoStreamMode.Write);
            //this writes it out to the XML file stream
            cs.Write(inputBytes, 0, inputBytes.Length);
            cs.Close();
            outputStream.Close();
        }
        /// <summary>
        /// De-serializes an object from an encrypted XML file
        /// </summary>
        /// <typeparam name="T">The de-serialized object</typeparam>
        /// <param name="filePath">The file path to de-serialize from</param>
        public static T ReadFromXmlFile<T>(string filePath) where T : new()
        {
            if (filePath == null)
            {
                return default(T);
            }
            //Open the encrypted XML file stream for reading
            FileStream file = null;

            //if there was no file then bail with the default object
            if (!System.IO.File.Exists(filePath))
            {
                return default(T);
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                MemoryStream ms = decryptStream(file);
                if (ms != null)
                {
                    //deserialize the object from the xml document
                    T objectFromXml = (T)serializer.Deserialize(ms);
                    return objectFromXml;
                }
                else
                {
                    if (file != null)
                        file.Close();
                    File.Delete(filePath);
                    return default(T);
                }
                
            }
            catch (System.InvalidOperationException)
            {
                //if there was an XML format error just delete the file
                if (file != null)
                    file.Close();
                File.Delete(filePath);
                return default(T);
            }
            finally
            {
                //clean up the open XML file stream
                if (file != null)
                    file.Close();
            }
        }

        private static MemoryStream decryptStream(Stream inputStream)
        {
            //get the  provider
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            //generate the provider key pair for this salt value
            string salt = getSalt();
            provider.Key = Encoding.ASCII.GetBytes(salt);
            provider.IV = Encoding.ASCII.GetBytes(salt);

            //read in our encoded string and get it to a form we can work with
            string strOutput = "";

            //read in the encrypted data
            StreamReader reader = null;
            CryptoStream ostream = null;
            //catch exception thrown when the xml file is written with an invalid key
            try
            {
                ostream = new CryptoStream(inputStream, provider.CreateDecryptor(), CryptoStreamMode.Read);
                reader = new StreamReader(ostream);
                //grab the unencrypted data
                strOutput = reader.ReadToEnd();
            }
            catch (CryptographicException)
            {
                //problem reading the file due to bad decryption key
                return null;
            }

            //convert the file to a memory stream for serialization purposes
            MemoryStream memStreamOutput = new MemoryStream(Encoding.UTF8.GetBytes(strOutput));

            //close up the open streams
            reader.Close();
            inputStream.Close();
            ostream.Close();

            return memStreamOutput;
        }
        private static string getSalt()
        {
            return MiscUtils.GetUniqueName();
        }
    }
}
