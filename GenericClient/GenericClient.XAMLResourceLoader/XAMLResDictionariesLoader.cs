/*
 * Loads an assembly, reads each of its local .resources containers, and collects the entries whose
 * keys look like right-to-left view dictionaries in BAML form. LoadResources runs the chain:
 * GetBamlStreams gathers the streams, LoadBaml turns each into a ResourceDictionary, and each one
 * is merged into the running application's resources. No state is kept between calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Baml2006;
using System.Xaml;

namespace GenericClient.XAMLResourceLoader
{
    public class XAMLResDictionariesLoader
    {
        public static List<Stream> GetBamlStreams(AssemblyName skinAssemblyName)
        {
            List<Stream> skinRtlResDictionaryBamlStreams = new List<Stream>();
            // Assembly.Load throws when the name cannot be resolved, so a missing skin assembly
            // fails the whole call instead of giving an empty list.
            Assembly assembly = Assembly.Load(skinAssemblyName);

            string[] resourceNames = assembly.GetManifestResourceNames();
            foreach(string resourceName in resourceNames)
            {
                ManifestResourceInfo resourceInfo = assembly.GetManifestResourceInfo(resourceName);
                // Resources held in another assembly have no stream here, and a plain embedded file
                // is no .resources container for a ResourceReader, so both are skipped.
                if( resourceInfo.ResourceLocation != ResourceLocation.ContainedInAnotherAssembly
                    && resourceName.EndsWith( ".resources", System.StringComparison.Ordinal ) )
                {
                    Stream stream = assembly.GetManifestResourceStream(resourceName);
                    using(ResourceReader reader = new ResourceReader( stream ))
                    {
                        foreach( DictionaryEntry entry in reader )
                        {
                            if( IsRelevantResource( entry ) )
                            {
                                skinRtlResDictionaryBamlStreams.Add( entry.Value as Stream );
                            }
                        }
                    }
                }
            }

            return skinRtlResDictionaryBamlStreams;
        }

        private static bool IsRelevantResource( DictionaryEntry entry )
        {
            string resourceFileName = entry.Key.ToString();
            // The pattern has no anchors and its dots are not escaped, so any key containing
            // "views/main_rtl.baml" matches, while "views/main.baml" has no "_rtl" and is
            // rejected.
            string rtlResDictPattern = "views/.+_rtl.baml";
            if( Regex.IsMatch( resourceFileName, rtlResDictPattern ) )
            {
                return true;
            }

            return false;
        }

        public static T LoadBaml<T>(Stream stream)
        {
            Baml2006Reader reader = new Baml2006Reader(stream);
            XamlObjectWriter writer = new XamlObjectWriter(reader.SchemaContext);

            // Each node from the BAML reader is replayed into the object writer, which builds the
            // object graph. Result holds the root once the stream ends, and the cast throws if
            // that root is not a T.
            while(reader.Read())
            {
                writer.WriteNode(reader);
            }

            return (T)writer.Result;
        }

        public static void LoadResources(AssemblyName fullName)
        {
            List<Stream> entries = GetBamlStreams(fullName);
            foreach(Stream entry in entries)
            {
                ResourceDictionary res = LoadBaml<ResourceDictionary>(entry);
                // Needs a running Application, since Current is dereferenced. Dictionaries are
                // appended in resource order, and WPF lets later merged dictionaries win on
                // duplicate keys.
                Application.Current.Resources.MergedDictionaries.Add(res);
            }
        }
    }
}
