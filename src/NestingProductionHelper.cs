using DentalHelperLib.FileUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DentalData;
using DentalBaseDotNet;
using static DentalConfig.Utils.FileUtil;

namespace DentalHelperLib
{
    /// <summary>
    /// Tracks production state via a mesh data flag and marker files beside the design file.
    /// </summary>
    public class NestingProductionHelper
    {
        /// <summary>
        /// checks if the tp was already output by the productionprocessor in this session
        /// uses meshdata written to tp to determine if it was output before
        /// also checks files if path is set, however this is not enough to determine that
        /// a part was output before since its placed manually into the production folder as well
        /// and our workflow does not remove files usually from production
        /// </summary>
        /// <param name="tp">tp to be checked for being output before</param>
        /// <returns>
        /// bool if the path of the tp was set
        /// and a file at the path location
        /// not checking if it was already located in the production folder
        /// </returns>
        public static bool? WasPartAlreadyProduced(ToothPart tp)
        {
            // Returns null when the part is null, has no triangles, or file checks throw.
            if (tp is not null && tp.TriangleCount > 0)
            {
                // Flag meaning: positive is output this session, negative is output before and
                // since changed, zero or absent means unknown.
                var wasAlreadyOutput = tp.GetMeshData_Int("NestingProductionProcessorProduced") ?? default;

                if (wasAlreadyOutput > 0)
                {
                    //this session, this hasnt been marked changed since it was output
                    return true;
                }
                else if (wasAlreadyOutput < 0)
                {
                    //has been output in a past session and then changed, still in our queue if occurs again
                    return false;
                }
                else
                {
                    try
                    {
                        var path = tp.FileName;
                        // Unsaved parts report this placeholder name, which is treated like no
                        // file.
                        if (!string.IsNullOrWhiteSpace(path) && path != "uninitialized_string")
                        {
                            //not writing additional checks for the possibility that the nc production submitted the stl already
                            //since with our workflow this should be quite ok in that scenario
                            //the issue otherwise is that when a part was designed in the past and already was produced we have a file at the position
                            //thus we can just check if a file was already created

                            if (!File.Exists(path))
                            {
                                return false;
                            }
                            else if (File.Exists(path + ".inProduction") || File.Exists(path + ".inProductionQueue"))
                            {
                                return true;
                            }
                            return false;
                        }
                        else
                        {
                            return false; //no filename -file in production then not checkable, file needs to be saved before adding to queue
                        }
                    }
                    catch { }
                }
            }
            return null;
        }


        /// <summary>
        /// sets the mesh data to unchanged ( -1)
        /// remove the marker files for designFilename
        /// </summary>
        /// <param name="tp"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool RemovePartAlreadyProducedFlag(ToothPart tp)
        {
            // Marks the part as changed since output and deletes its marker files so it can be
            // queued again.
            if (tp is null)
            {
                throw new ArgumentNullException();
            }
            else
            {
                // The flag is set before file deletion, so it is -1 even if deletion fails.
                tp.SetMeshData_Int("NestingProductionProcessorProduced", -1);

                var path = tp.FileName;
                if (!string.IsNullOrWhiteSpace(path) && path != "uninitialized_string")
                {
                    List<string> existingFilesToDelete = new List<string>();
                    
                    foreach (var extension in new[] { ".inProduction", ".inProductionQueue"})
                    {
                        var extendedPath = path + extension;
                        if (File.Exists(extendedPath))
                        {
                            existingFilesToDelete.Add(extendedPath);
                        }
                    }

                    if (existingFilesToDelete.Count > 0)
                    {
                        foreach (var item in existingFilesToDelete)
                        {
                            try
                            {
                                File.Delete(item);
                            }
                            catch
                            {
                                // Stops at the first failed delete; later marker files stay in
                                // place.
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }
    }
}
