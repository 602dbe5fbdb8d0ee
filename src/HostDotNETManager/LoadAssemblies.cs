/*
 * Builds the shared lists of loaded assemblies and of Control types that can be offered as toolbox
 * components. Load runs once: through reflection on a helper assembly it enumerates the global
 * assembly cache and keeps the newest version per name and public key token. It then loads each
 * remaining assembly and scans its public, non-abstract Control subclasses into MyComponent
 * entries while advancing a progress bar. AddAssembly loads one more file and appends its controls
 * to the same lists. Both lists are created in Load, so AddAssembly and the getters need it to
 * have run first; until then the lists are null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace HostDotNETManager
{
	internal partial class LoadAssemblies
	{
		/// <summary>
		/// Holds every loaded assembly, from both the cache scan and AddAssembly; AddAssembly
		/// compares against it to refuse a file that is already loaded.
		/// </summary>
		private static ArrayList	arrayAssemblies;
		private static ArrayList	arrayComponents;

		/// <summary>
		/// Asks the cache helper type's static GetName, GetVersion, GetCulture and
		/// GetPublicKeyToken methods about one name reference and assembles the result; any failure
		/// is traced and gives null, which Load skips.
		/// </summary>
		private static AssemblyName GetAssemblyName(Type typeAssemblyCache, object nameRef) {
		
			Object[] parameters = new Object[] { nameRef };

			try {
				
				AssemblyName name = new AssemblyName();
				
				name.Name = (String)(typeAssemblyCache.InvokeMember("GetName", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, parameters));
				
				name.Version = (System.Version)(typeAssemblyCache.InvokeMember("GetVersion", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, parameters));
				
				name.CultureInfo = (System.Globalization.CultureInfo)(typeAssemblyCache.InvokeMember("GetCulture", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, parameters));
				
				name.SetPublicKeyToken((byte[])(typeAssemblyCache.InvokeMember("GetPublicKeyToken", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, parameters)));

				return name;
			}
			catch(Exception e) {
			
				System.Diagnostics.Trace.WriteLine(e.Message);
				return null;
			}
		}

		public static void Load(ProgressBar progressBar) {
	
			System.Reflection.Assembly gacAssembly;
			Type typeAssemblyCache, typeIAssemblyName;
			Type[] types, types1;
			Type type;
			object idAssemblyCache;
			object[] parameters;
			int i;

			typeAssemblyCache = null;
			typeIAssemblyName = null;
			types = null;
			idAssemblyCache = null;
			parameters = null;
			Hashtable hashTable = null;
			AssemblyName an;
			System.Reflection.Assembly asm;
			AssemblyName an_ref;
			Object[] objs;
			System.ComponentModel.ToolboxItemAttribute toolboxAttribute;
			System.Drawing.ToolboxBitmapAttribute imageAttribute;
			int k;
			Image image; 
			AssemblyName previous = null;
			string key = null;
			
			System.IDisposable idsp;

			// The flag is set before any work, so a scan that fails partway is not retried by a
			// later call.
			if (Globals.AssembliesLoaded) {
			
				return;
	    		}
	
			Globals.AssembliesLoaded = true;
			
			arrayAssemblies = new System.Collections.ArrayList();
			arrayComponents = new System.Collections.ArrayList();

			try {
	
				gacAssembly = System.Reflection.Assembly.LoadFrom(GetPath()+"MyGAC.dll");

				typeAssemblyCache = null;
				typeIAssemblyName = null;
				types1 = gacAssembly.GetTypes();

				// Both helper types are matched by simple name; if either is missing, no cache
				// entry is read and both lists stay empty.
				for (i = 0; i < types1.Length; i++) {
	
		 			type = types1[i];
		 
		 			if (type.Name.Equals("AssemblyCache")) {
					
						typeAssemblyCache = type;
					}
		 
		 			if (type.Name.Equals("IAssemblyName")) {
					
						typeIAssemblyName = type;
					}
				}
		
				if (typeAssemblyCache != null && typeIAssemblyName != null) {
		
					idAssemblyCache = typeAssemblyCache.InvokeMember("CreateGACEnum", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, null);
		       
		       			hashTable = new Hashtable();
		       			object result;

					while (true) {

						// A fresh array is built on each pass because InvokeMember writes the out
						// value back into slot 1, the name reference used below. Only an int
						// result of 0 continues the loop; null, any other value or an exception
						// ends the enumeration.
						parameters = new Object[2];
						parameters[0] = idAssemblyCache;
						parameters[1] = null;
						
						try {

		                			result = typeAssemblyCache.InvokeMember("GetNextAssembly", (BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public), null, null, parameters);

							if (result == null || result.GetType() != typeof(int) || (int)result != 0) {

								break;
							}
						}
						catch(Exception e0) {
		
							System.Diagnostics.Trace.WriteLine(e0.Message);
		               				break;
						}
		       				
						try {

							an = GetAssemblyName(typeAssemblyCache, parameters[1]);
							
							if (an == null) {
			
								continue;
							}

							// Prefixes are tested ignoring case, so designer, SQL Server and
							// configuration assemblies are left out.
							if (an.Name.StartsWith("Microsoft.VisualStudio", true, null) || an.Name.StartsWith("Microsoft.VSDesigner", true, null) || an.Name.StartsWith("Microsoft.SqlServer", true, null) || an.Name.StartsWith("mscorcfg", true, null) || an.Name.StartsWith("System.Design", true, null)) {
				
								continue;
							}
	        
							// The key is the name followed by each token byte in decimal, comma
							// separated: name Foo with token bytes 0x0A and 0xFF gives Foo,10,255.
							// A null or empty token leaves just the name.
							key = an.Name;

							if (an.GetPublicKeyToken() != null) {
		            
								for(int inc = 0; inc < an.GetPublicKeyToken().Length; inc++) {
			
									key = key + ",";
									byte tokenByte = an.GetPublicKeyToken()[inc];
									key = key + tokenByte.ToString();
								}
							}
	    
							// Only one entry per key is kept, replaced whenever a later entry has
							// a higher Version, so version 2.0 wins over 1.0 whatever the
							// enumeration order.
							previous = (AssemblyName)(hashTable[key]); 
							
							if (previous == null) {
						
								hashTable.Add(key, an);
							}
							else {
			
								if (previous.Version < an.Version) {
					
									hashTable[key] = an;
								}
							}

							continue;
						}
						catch(Exception e1) {
		
							System.Diagnostics.Trace.WriteLine(e1.Message);
							continue;
						}
					}

					// The bar's range is the number of distinct assemblies, and it steps once for
					// each one, even when loading or scanning that assembly failed.
					progressBar.Maximum = hashTable.Count;
					System.Collections.IEnumerator enum_a = hashTable.Values.GetEnumerator();
					
					try {

						while(enum_a.MoveNext()) {
		    	      
							an_ref = (AssemblyName)enum_a.Current;
		    	        
							try {

	                        				asm = Assembly.Load(an_ref);
								arrayAssemblies.Add(asm);
								
			           	 			try {
								
					    				types = asm.GetTypes();
					    			
					    				for(k=0;k< types.Length;k++) {
						
										type = types[k];
						
										try {
							
											if (type.IsAbstract || !type.IsPublic || !type.IsSubclassOf(typeof(System.Windows.Forms.Control))) {
								
												continue;
											}

											// A type with no namespace makes StartsWith throw; the
											// catch below traces it and skips the type.
											if (type.Namespace.StartsWith("Microsoft.VisualStudio", true, null) || type.Namespace.StartsWith("Microsoft.VSDesigner", true, null) || type.Namespace.StartsWith("Microsoft.Aspnet", true, null) || type.Namespace.StartsWith("System.Design", true, null)) {
								
												continue;
											}
							 
											bool b = true;

											image = null;
						
											objs = type.GetCustomAttributes(true);
						
											if (objs != null) {
								
												int a;

												for(a=0;a<objs.Length;a++) {
							
													toolboxAttribute = objs[a] as System.ComponentModel.ToolboxItemAttribute;
							
													// A ToolboxItem attribute whose item type resolves
													// to null, such as ToolboxItem(false), removes the
													// type from the list; with several ToolboxBitmap
													// attributes, the last image wins.
													if (toolboxAttribute != null) {
								
														if (toolboxAttribute.ToolboxItemType == null) {
									
															b = false;
														}
													}
							
													imageAttribute = objs[a] as System.Drawing.ToolboxBitmapAttribute;
							
													if (imageAttribute != null) {
								
														image = imageAttribute.GetImage(type);
													}
												}
											}
						
											if (b) {
								
												if (image == null) {
									
													// Without a ToolboxBitmap image, the code falls back
													// to GetImageFromResource on the type itself, with
													// no resource name and the small image.
													image = System.Drawing.ToolboxBitmapAttribute.GetImageFromResource(type, null,false);
												}
						
												// Each entry records the name from the cache
												// enumeration and whether the loaded assembly came
												// from the global assembly cache.
												arrayComponents.Add(new MyComponent(an_ref, type.Name, type.Namespace, asm.GlobalAssemblyCache, image));
											}
										}
										catch(Exception e3) {
								
											System.Diagnostics.Trace.WriteLine(e3.Message);
										}
									}
								}
								catch(Exception e2) {
								
									System.Diagnostics.Trace.WriteLine(e2.Message);
								}
							}
							catch(Exception e4) {
						
								System.Diagnostics.Trace.WriteLine(e4.Message);
							}

							progressBar.PerformStep();
							progressBar.Update();
						}
		   
	            			}
	            			finally {
	             	       
						idsp = enum_a as System.IDisposable;
							
						if (idsp != null) {
				    
							idsp.Dispose();
						}
					}
				}
	    		}
	    		catch(Exception e5) {
				
				System.Diagnostics.Trace.WriteLine(e5.Message);
	    		}
		}
	
		/// <summary>
		/// Returns the new components, an empty list when an assembly with the same CodeBase is
		/// already loaded, or null with errorMessage set when loading or GetTypes fails. Unlike
		/// Load, it applies no name or namespace filters.
		/// </summary>
		public static ArrayList AddAssembly(string fileName, ref string errorMessage) {

			Type type;
			System.Reflection.Assembly asm;
			ArrayList components;

			asm = null;

			components = new ArrayList();

			int i;

			try {
	 
				asm = Assembly.LoadFrom(fileName);

				AssemblyName assemblyName = asm.GetName();

				for(i=0;i< arrayAssemblies.Count;i++) {

					System.Reflection.Assembly asm_ =  (System.Reflection.Assembly)arrayAssemblies[i]; 
					
					if (((asm_.CodeBase != null) && (asm.CodeBase != null) && (asm_.CodeBase == asm.CodeBase))) {
				
						return components;
					}
				}
	
				// The assembly is registered before its types are read, so if GetTypes throws, a
				// later call with the same file returns an empty list rather than retrying.
				arrayAssemblies.Add(asm);
	
				Type[] types = asm.GetTypes();

				int k;

				for(k=0;k< types.Length; k++) {

					type = types[k];

					try {
					
						if (type.IsAbstract || !type.IsPublic || !type.IsSubclassOf(typeof(Control))) {
						
							continue;
						}
				  
						bool b = true;

						Image im = null;
				
						Object[] objs = type.GetCustomAttributes(true);
				  
						if (objs != null) {
						
							int a;

							for(a=0;a<objs.Length;a++) {

								System.ComponentModel.ToolboxItemAttribute toolboxAttribute = objs[a] as System.ComponentModel.ToolboxItemAttribute;

								if (toolboxAttribute != null) {
							
									if (toolboxAttribute.ToolboxItemType == null) {

										b = false;
									}
								}
							
								System.Drawing.ToolboxBitmapAttribute imageAttribute = objs[a] as System.Drawing.ToolboxBitmapAttribute;
							
								if (imageAttribute != null) {
 
										im = imageAttribute.GetImage(type);
								}
							}
						}

						if (b) {

							if (im == null) {
					  
								im = System.Drawing.ToolboxBitmapAttribute.GetImageFromResource(type, null, false);
							}
					
							components.Add(new MyComponent(assemblyName, type.Name, type.Namespace, asm.GlobalAssemblyCache, im));
						}
					}
					catch(Exception e1) {
					
						System.Diagnostics.Trace.WriteLine(e1.Message);
					}
				}
			}
			catch(Exception e_) {

				errorMessage = e_.Message;
				System.Diagnostics.Trace.WriteLine(e_.Message);
				return null;
			}

			// Components join the shared list only after the whole scan has succeeded.
			if (components != null) {
		
				for(i=0; i<components.Count; i++) {
	 
					arrayComponents.Add(components[i]);
				}	
			}

			return components;
		}

		/// <summary>
		/// Returns the shared lists themselves, not copies, so callers see later additions.
		/// </summary>
		public static ArrayList GetAssemblies() {

			return arrayAssemblies;
		}

		public static ArrayList GetComponents() {

			return arrayComponents;
		}
	}
}
