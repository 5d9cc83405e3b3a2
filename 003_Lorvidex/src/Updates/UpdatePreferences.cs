/*
 * Keeps two update preferences, automatic checks and automatic downloads, in updates.json inside a
 * validated folder, with updates.lock serving as an exclusive gate for writes. Read returns both
 * off when the file is missing, and otherwise parses a strict flat JSON object. Change holds the
 * private storage and the locked gate, re-reads the current values, and applies the rule that
 * downloads need checks. It then writes a temporary file, flushes it and swaps it in. Validate
 * runs before each read and again before the swap.
 */
using System;
using System.IO;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using NativeFile = Lorvidex.UpdateVerifierSpike.Native;
using Transport = UpdateTransportSpike.StrictFlatJson;

namespace Lorvidex.Updates {
internal sealed class UpdatePreferences {
    readonly string folder, file, gate; internal UpdatePreferences(string directory) { folder = UpdateTransportSpike.StageFiles.ValidateRoot(directory); file = Path.Combine(folder,"updates.json"); gate=Path.Combine(folder,"updates.lock"); Validate(); }
    /// <summary>
    /// Missing files are allowed, but an existing preferences or lock path that is a directory or
    /// reparse point is refused.
    /// </summary>
    void Validate() { UpdateTransportSpike.StageFiles.ValidateRoot(folder); foreach(var path in new[]{file,gate}) try { if((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0) throw new InvalidDataException("Linked or invalid update preferences"); } catch(FileNotFoundException) {} catch(DirectoryNotFoundException) {} }
    internal UpdateSettings Read() {
        Validate(); if(!File.Exists(file)) return new UpdateSettings(false,false);
        using(var held=HeldFile.Open(folder,file)) { if(held.Length>2048) throw new InvalidDataException("Update preferences exceed the size limit");
            var values=Transport.Read(held.ReadAll()); object schema,checksObject,downloadsObject;
            // Exactly three keys are required with schema 1, and downloads enabled while checks
            // are disabled is rejected.
            if(values.Count!=3||!values.TryGetValue("schema",out schema)||!(schema is long)||(long)schema!=1||
                !values.TryGetValue("automaticChecks",out checksObject)||!(checksObject is long)||(long)checksObject>1||
                !values.TryGetValue("automaticDownloads",out downloadsObject)||!(downloadsObject is long)||(long)downloadsObject>1||
                ((long)downloadsObject==1&&(long)checksObject==0)) throw new InvalidDataException("Unsupported update preferences");
            return new UpdateSettings((long)checksObject==1,(long)downloadsObject==1);
        }
    }
    internal UpdateSettings Change(string preference,bool enabled,bool resetDownloads=false){
        if(preference!="checks"&&preference!="downloads") throw new ArgumentException("Unknown update preference"); Validate();
        // The lock is opened with no sharing for the whole read-modify-write, so a second Change
        // while one runs fails to open it.
        using(PrivateUpdateStorage.OpenOrCreate(folder))
        using(var stream=new FileStream(gate,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
            // The lock must be an empty single-link file whose final path is the gate itself and
            // which has none of the tested attribute bits.
            var info=NativeFile.Information(stream.SafeFileHandle); if(info.Links!=1||(info.Attributes&0x410)!=0||!string.Equals(NativeFile.FinalPath(stream.SafeFileHandle),gate,StringComparison.OrdinalIgnoreCase)||stream.Length!=0) throw new InvalidDataException("Unsafe update preference lock");
            var current=Read(); bool checks=current.AutomaticChecks,downloads=current.AutomaticDownloads;
            // Turning checks off always clears downloads; resetDownloads also clears them when
            // checks are turned on.
            if(preference=="checks") { checks=enabled; if(!checks||resetDownloads) downloads=false; }
            else { if(enabled&&!checks) throw new InvalidOperationException("Enable automatic checks before automatic downloads"); downloads=enabled; }
            string json="{\"schema\":1,\"automaticChecks\":"+(checks?"1":"0")+",\"automaticDownloads\":"+(downloads?"1":"0")+"}";
            // The temporary file lives in the same folder, so Replace or Move stays within one
            // directory.
            string temporary=Path.Combine(folder,Guid.NewGuid().ToString("N").Substring(0,8)+".u");
            try { byte[] bytes=System.Text.Encoding.UTF8.GetBytes(json);
                // CreateNew fails if the name already exists, and Flush(true) writes the bytes to
                // disk before the file is swapped in.
                using(var create=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { create.Write(bytes,0,bytes.Length); create.Flush(true); }
                Validate(); if(File.Exists(file)) File.Replace(temporary,file,null); else File.Move(temporary,file);
            } finally { if(File.Exists(temporary)) { UpdateTransportSpike.StageFiles.ValidateRoot(folder); var attributes=File.GetAttributes(temporary); if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0) throw new InvalidDataException("Temporary preference file changed"); File.Delete(temporary); } }
            return new UpdateSettings(checks,downloads);
        }
    }
}
}
