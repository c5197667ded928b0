/*
 * Resolves assemblies by name from the base resolver's search directories, loading the first
 * readable matching file, then asking the ResolveFailure event, then throwing. The string
 * overloads parse the full name and forward to the AssemblyNameReference overload. That overload
 * picks the reader parameters, calls SearchDirectory, and consults the event only after the search
 * fails. Reader parameters that lack a resolver get this one assigned, so modules read here
 * resolve their own references through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
	public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
	{
		/// <summary>
		/// Used as the default parameters when a caller passes none; when unset, a fresh
		/// ReaderParameters is made for each call.
		/// </summary>
		internal ReaderParameters ReaderParameters { get; set; }

		public virtual AssemblyDefinition Resolve(string fullName)
		{
			// Unlike the AssemblyNameReference overload, this one passes fresh parameters rather
			// than the ReaderParameters property.
			return this.Resolve(fullName, new ReaderParameters());
		}

		public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
		{
			if (fullName == null)
			{
				throw new ArgumentNullException("fullName");
			}
			return this.Resolve(AssemblyNameReference.Parse(fullName), parameters);
		}

		public event AssemblyResolveEventHandler ResolveFailure;

		private AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
		{
			if (parameters.AssemblyResolver == null)
			{
				parameters.AssemblyResolver = this;
			}

			return ModuleDefinition.ReadModule(file, parameters).Assembly;
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return this.Resolve(name, this.ReaderParameters ?? new ReaderParameters());
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (parameters == null)
			{
				parameters = (this.ReaderParameters ?? new ReaderParameters());
			}
			AssemblyDefinition assemblyDefinition = this.SearchDirectory(name, this.GetSearchDirectories(), parameters);
			if (assemblyDefinition != null)
			{
				return assemblyDefinition;
			}
			if (this.ResolveFailure != null)
			{
				assemblyDefinition = this.ResolveFailure(this, name);
				if (assemblyDefinition != null)
				{
					return assemblyDefinition;
				}
			}
			// Reached only when no directory held a readable file and no handler returned an
			// assembly.
			throw new AssemblyResolutionException(name);
		}

		protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
		{
			// Extension order sets preference: for a reference named Foo, each directory in turn
			// is checked for Foo.exe, then Foo.dll (Foo.winmd, then Foo.dll, for Windows Runtime
			// references).
			var extensions = !name.IsWindowsRuntime ? new[] { ".exe", ".dll" } : new[] { ".winmd", ".dll" };
			foreach (var directory in directories)
			{
				foreach (var extension in extensions)
				{
					var file = Path.Combine(directory, name.Name + extension);
					if (File.Exists(file))
					{
						try
						{
							// A file that is not a valid image is skipped, and the search moves on
							// to the next extension or directory.
							return this.GetAssembly(file, parameters);
						}
						catch (BadImageFormatException)
						{
						}
					}
				}
			}

			return null;
		}
	}
}
