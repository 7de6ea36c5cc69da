// Stand-in for the vision platform's runtime, a host program that can't be had here. A solution
// is a plain text file of this stand-in's own, one entry a line:
//   Version=1.0
//   Password=secret                  (optional)
//   Flow1.Image Source1              (an image source module; Save adds "=SDK,True")
// A flow is known by its modules' lines.
using System;
using System.Collections.Generic;
using System.IO;
using ImageSourceModuleCs;
using VM.PlatformSDKCS;

namespace VM.Core
{
    public class VmSolution
    {
        private static readonly VmSolution _instance = new VmSolution();

        private readonly List<VmProcedure> _procedures = new List<VmProcedure>();
        private string _path;
        private string _version;
        private string _password;

        private VmSolution()
        {
        }

        public static VmSolution Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Set once DisableModulesCallback has been called.
        /// </summary>
        public bool ModulesCallbackDisabled { get; private set; }

        /// <summary>
        /// A flow by name, a module as "Flow.Module", or a module's last result image size as
        /// "Flow.Module.Width" / ".Height" (an int[] of one item); anything else null.
        /// </summary>
        public object this[string name]
        {
            get
            {
                VmProcedure procedure = _procedures.Find(p => p.Name == name);
                if (procedure != null || name == null)
                    return procedure;

                string[] parts = name.Split(new[] { '.' }, 3);
                procedure = _procedures.Find(p => p.Name == parts[0]);
                if (procedure == null || parts.Length < 2)
                    return null;
                ImageSourceModuleTool module = procedure[parts[1]] as ImageSourceModuleTool;
                if (module == null || parts.Length == 2)
                    return module;

                ImageBaseData image = module.ModuResult.ImageData;
                if (image == null)
                    return null;
                if (parts[2] == "Width")
                    return new[] { image.Width };
                if (parts[2] == "Height")
                    return new[] { image.Height };
                return null;
            }
        }

        public static void Load(string path, string password, bool waitForLoad)
        {
            VmSolution read = Read(path, password);
            _instance.Dispose();
            _instance._path = path;
            _instance._version = read._version;
            _instance._password = read._password;
            _instance._procedures.AddRange(read._procedures);
        }

        /// <summary>
        /// Writes the loaded solution back to the file it came from.
        /// </summary>
        public static void Save()
        {
            if (_instance._path == null)
                throw new VmException(VmError.NotLoaded, "no solution loaded");
            var lines = new List<string>();
            lines.Add("Version=" + _instance._version);
            if (!string.IsNullOrEmpty(_instance._password))
                lines.Add("Password=" + _instance._password);
            foreach (VmProcedure procedure in _instance._procedures)
            {
                foreach (ImageSourceModuleTool module in procedure.Modules)
                {
                    lines.Add(string.Format("{0}.{1}={2},{3}", procedure.Name, module.Name, module.ModuParams.ImageSourceType, module.ModuParams.OutMono8));
                }
            }
            File.WriteAllLines(_instance._path, lines);
        }

        public void Dispose()
        {
            _procedures.Clear();
            _path = null;
            _version = null;
            _password = null;
        }

        public void DisableModulesCallback()
        {
            ModulesCallbackDisabled = true;
        }

        public bool HasPassword(string path)
        {
            return !string.IsNullOrEmpty(Read(path, null)._password);
        }

        public string GetSolutionVersion(string path, string password)
        {
            return Read(path, password)._version;
        }

        /// <summary>
        /// Reads a solution file; a null password skips the password check.
        /// </summary>
        private static VmSolution Read(string path, string password)
        {
            VmSolution read = new VmSolution();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                int dot = line.IndexOf('.');
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("Version="))
                {
                    read._version = line.Substring(8);
                }
                else if (line.StartsWith("Password="))
                {
                    read._password = line.Substring(9);
                }
                else if (dot > 0 && (eq < 0 || eq > dot + 1))
                {
                    string flowName = line.Substring(0, dot);
                    string moduleName = (eq < 0 ? line : line.Substring(0, eq)).Substring(dot + 1);
                    VmProcedure procedure = read._procedures.Find(p => p.Name == flowName);
                    if (procedure == null)
                    {
                        procedure = new VmProcedure(flowName);
                        read._procedures.Add(procedure);
                    }
                    ImageSourceModuleTool module = new ImageSourceModuleTool(moduleName);
                    if (eq >= 0 && !ReadModuleParams(line.Substring(eq + 1), module.ModuParams))
                        throw new VmException(VmError.BadSolutionFile, "bad solution line: " + raw);
                    procedure.Modules.Add(module);
                }
                else
                {
                    throw new VmException(VmError.BadSolutionFile, "bad solution line: " + raw);
                }
            }

            if (password != null && !string.IsNullOrEmpty(read._password) && password != read._password)
                throw new VmException(VmError.WrongPassword, "wrong solution password");
            return read;
        }

        private static bool ReadModuleParams(string text, ImageSourceParam moduParams)
        {
            string[] values = text.Split(',');
            ImageSourceParam.ImageSourceTypeEnum type;
            bool outMono8;
            if (values.Length != 2 || !Enum.TryParse(values[0], out type) || !bool.TryParse(values[1], out outMono8))
                return false;
            moduParams.ImageSourceType = type;
            moduParams.OutMono8 = outMono8;
            return true;
        }
    }
}
