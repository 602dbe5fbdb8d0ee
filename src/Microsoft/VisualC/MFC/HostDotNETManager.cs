/*
 * Wraps a native window handle as an IWin32Window, and routes .NET events of a control tree to one
 * ISpySharpCallback through code generated at runtime. SpySharpEventWatcher walks the target and
 * its child controls, collects the distinct types by short name, and asks SpySharpCodeGenerator to
 * build a dynamic assembly. The generator builds that assembly by loading a name ending in
 * ".SpySharp" while its own AssemblyResolve handler is attached; the handler emits a
 * SpySharpManager class and, for each type with events, a "<TypeName>EventHandlers" class of
 * static methods named after the events. Each generated handler packs its arguments into an
 * object[] and calls SpySharpManager.FireCallback, which forwards the event name and array to the
 * callback stored by RegisterCallback. The watcher registers the callback before hooking events,
 * and on Dispose walks the tree again to remove the same delegates.
 */
namespace Microsoft.VisualC.MFC
{
	using System.Windows.Forms;
	using System;
	using System.Diagnostics;



	using SpySharpLibrary;
	using System.Collections;


	/// <summary>
	/// This class is used to wrap the window handle to a .NET IWin32Window object
	/// </summary>
	public unsafe class CWin32Window:IWin32Window
	{
		/// <summary>
		/// Stored exactly as given; the Handle getter only casts this pointer to IntPtr and never
		/// checks or owns the window.
		/// </summary>
		private HWND__ * m_hWnd;

		//construction
		public CWin32Window(HWND__* hWnd)
		{
			m_hWnd = hWnd;
		}

		#region IWin32Window Members

		virtual public IntPtr Handle
		{			
			get
			{	
				return (IntPtr)m_hWnd;
			}
		}

		#endregion
	}
}


namespace SpySharpLibrary
{
	using System.Windows.Forms;
	using System;
	using System.Diagnostics;
	using System.Collections;
	using System.Reflection;
	using System.Reflection.Emit;

	using System.Threading;


	/// <summary>
	///  A helper class to generate a temporary assembly which handles all the events dynamically.
	/// </summary>
	internal class SpySharpCodeGenerator : IDisposable
	{
		private Assembly spySharpAssembly = null; //The temporary event handle Class assembly.
		private Type[] eventObjectTypes = null; //the object type of events
		private ArrayList eventForHandlingList = null; // Events which the project is interested in.
		/// <summary>
		/// Keyed by Type.Name, not the full name, so two types sharing a short name share one
		/// handler class. It is filled during assembly generation and then topped up by
		/// CreateSpySharpAssembly, which skips names already present.
		/// </summary>
		private Hashtable objectEventMap = null;		
		/// <summary>
		/// Set by GenerateSpySharpManager, which runs before any handler method is emitted, so
		/// every generated handler can emit a direct call to FireCallback.
		/// </summary>
		private MethodInfo internalFireMethod = null;

		/// <summary>
		/// The tables are indexed by value: ldcOpCodes[k] loads the constant k and ldargOpCodes[k]
		/// loads argument k.
		/// </summary>
		static SpySharpCodeGenerator() 
		{
			// Initialize opcodes
			ldargOpCodes = new OpCode[]	 
			{ 
				OpCodes.Ldarg_0,
				OpCodes.Ldarg_1,
				OpCodes.Ldarg_2,
				OpCodes.Ldarg_3 
				};
			// Initialize opcodes
			ldcOpCodes = new OpCode[] 
			{ OpCodes.Ldc_I4_0, 
				OpCodes.Ldc_I4_1,
				OpCodes.Ldc_I4_2,
				OpCodes.Ldc_I4_3,
				OpCodes.Ldc_I4_4,
				OpCodes.Ldc_I4_5,
				OpCodes.Ldc_I4_6,
				OpCodes.Ldc_I4_7,
				OpCodes.Ldc_I4_8 
				};
		}

		public SpySharpCodeGenerator()
		{
			
		}

		/// <summary>
		/// A null eventForHandlingList means every public event of each type is hooked; otherwise
		/// only the listed event names are. Each call replaces objectEventMap and the stored type
		/// and event lists.
		/// </summary>
		public Assembly CreateSpySharpAssembly(string name , Type[] objectTypes , ArrayList eventForHandlingList )
		{
			//
			// Generates the class, assembles it, and compiles the callback operations
			//

			#region Session Assembly
			//
			//Handle the AssemblyResolve event
			//

			//Initialize
			this.objectEventMap = new Hashtable();
			this.eventObjectTypes = objectTypes;
			this.eventForHandlingList = eventForHandlingList;

			// The handler must be attached before the Load below, so that when the loader finds no
			// assembly called "<name>.SpySharp" it asks Application_AssemblyResolve, which builds
			// and returns it.
			Thread.GetDomain().AssemblyResolve += new ResolveEventHandler(Application_AssemblyResolve);
			//Note this line is to trigger the AssemblyResolve event to call
			//SpySharp assembly generation. The assembly is recorded in an internal
			//variable spySharpAssembly
			//
			spySharpAssembly = Assembly.Load (name + ".SpySharp");

			// Detaching with a new delegate instance works because delegates over the same target
			// and method compare equal; later resolves in the domain are then not intercepted.
			Thread.GetDomain().AssemblyResolve -= new ResolveEventHandler(Application_AssemblyResolve);

			//
			//Build the object event mapping table 
			//
			foreach( Type objectType in eventObjectTypes )
			{
				//
				//It is possible to received two types with the same name -
				//for two different kinds of aggregated objects
				//

				if(!objectEventMap.Contains(objectType.Name))
				{
					// The suffix must match the one used in GenerateSpySharpEvents, e.g. type
					// Button looks up "ButtonEventHandlers". Types with no events got no class, so
					// GetType returns null and they are left out of the map.
					Type tmpType = spySharpAssembly.GetType(objectType.Name + "EventHandlers");
					if(tmpType != null)
					{
						objectEventMap.Add(objectType.Name, tmpType );
					}
				}
			}
			#endregion

			return spySharpAssembly;

		}


		/// <summary>
		/// Does nothing for objects whose type short name has no generated handler class.
		/// </summary>
		public void HookupEventHandlers(object target)
		{
			Type targetType = target.GetType();
			if(objectEventMap.Contains(targetType.Name))
			{
				EventInfo[] events=null;
				if(this.eventForHandlingList == null)
				{
					events = targetType.GetEvents();
				}
				else
				{
					events = new EventInfo[this.eventForHandlingList.Count];
					int i=0;
					foreach( string item in this.eventForHandlingList)
					{
						// A listed name the type does not declare yields null here, and that entry
						// is skipped in the loop below.
						events[i] = targetType.GetEvent(item);
						i++;
					}
				}


				Type eventHandlers = (Type)objectEventMap[targetType.Name];
				foreach( EventInfo evt in events )
				{
					if(evt == null) continue;

					// Handler methods carry the event's own name, so the event is matched to its
					// generated method by name.
					MethodInfo method = eventHandlers.GetMethod(evt.Name);
					if(method != null)
					{
						// The generated method is static and copies the delegate's Invoke
						// signature, so a delegate with no target can be bound to the event.
						evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, method));
					}

				}
			}
		}

		/// <summary>
		/// Mirrors HookupEventHandlers step by step; RemoveEventHandler removes the earlier
		/// subscription because a fresh static delegate over the same method compares equal to it.
		/// </summary>
		public void TeardownEventHandlers(object target)
		{
			Type targetType = target.GetType();
			if(objectEventMap.Contains(targetType.Name))
			{
				EventInfo[] events=null;
				if(this.eventForHandlingList==null)
				{
					events = targetType.GetEvents();

				}
				else
				{
					events = new EventInfo[this.eventForHandlingList.Count];
					int i=0;
					foreach( string item in this.eventForHandlingList)
					{
						events[i] = targetType.GetEvent(item);
						i++;
					}
				}

				Type eventHandlers = (Type)objectEventMap[targetType.Name];
				foreach( EventInfo evt in events )
				{
					if(evt == null) continue;

					MethodInfo method = eventHandlers.GetMethod(evt.Name);
					if(method != null)
					{
						evt.RemoveEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, method));
					}
				}
			}
		}



		//The event handler
		private Assembly Application_AssemblyResolve(object sender , ResolveEventArgs args)
		{
			AssemblyBuilder _dynamicAssembly = null;

			// Only names ending in ".SpySharp" are built; for any other name this returns null and
			// resolution proceeds as if unhandled.
			if(args.Name.EndsWith(".SpySharp"))
			{
				// Strips the last dotted part, e.g. "Form1.SpySharp" becomes "Form1", which names
				// both the assembly and its module.
				string stub = args.Name.Substring(0, args.Name.LastIndexOf('.'));

				AssemblyName asmName = new AssemblyName();
				asmName.Name = stub;

				//
				//The Dynamic Assembly - serves as a container for everything in the session
				//

				_dynamicAssembly = Thread.GetDomain( ).DefineDynamicAssembly(asmName, AssemblyBuilderAccess.RunAndSave);
			
				//
				//The Dynamic Module - basically this assembly's .dll module
				//

				ModuleBuilder _dynamicModule = _dynamicAssembly.DefineDynamicModule(stub, false);

				#region SpySharpManager class
				// The manager must be generated first so that internalFireMethod is set before
				// handler methods that call it are emitted.
				GenerateSpySharpManager(_dynamicModule);
				#endregion 

				#region EventHandle Classes
				/////////EventHandle Classes

				if(this.eventObjectTypes != null)
				{
					// Without object types the assembly holds only SpySharpManager.
					GenerateSpySharpEvents(_dynamicModule);
				}
				#endregion 
			}
			return _dynamicAssembly;

		}

		private void GenerateSpySharpManager(ModuleBuilder module )
		{
			//
			// Generate SpySharpManager Class
			//
			
			//
			// Define "SpySharpManager" class
			//
			TypeBuilder spySharpManagerClass = module.DefineType("SpySharpManager",
				TypeAttributes.Public);


			//
			// Add private static member "ISpySharpCallback eventCallback"
			//
			FieldBuilder eventCallBack = spySharpManagerClass.DefineField ("eventCallback",
				typeof(ISpySharpCallback),
				FieldAttributes.Static | FieldAttributes.Private);


			//
			// Generate code for "public static void RegisterCallback(ISpySharpCallback eventCallback)"
			//
			MethodBuilder registerCallback = spySharpManagerClass.DefineMethod("RegisterCallback", 
				MethodAttributes.Static | MethodAttributes.Public, 
				typeof(void), 
				new Type[] { typeof(ISpySharpCallback) });
			// Parameter positions start at 1 because position 0 describes the return value.
			registerCallback.DefineParameter(1, ParameterAttributes.None, "eventCallback");
			ILGenerator ilGen = registerCallback.GetILGenerator();
			ilGen.Emit(OpCodes.Ldarg_0);
			// RegisterCallback only stores its argument in the static field, so a later
			// registration replaces the earlier callback.
			ilGen.Emit(OpCodes.Stsfld, eventCallBack);
			ilGen.Emit(OpCodes.Ret);


			//
			// Generate code for "public static void FireCallback(string name, object[] parameters)"
			//
			MethodBuilder fireCallback = spySharpManagerClass.DefineMethod("FireCallback", 
				MethodAttributes.Static | MethodAttributes.Public,  
				typeof(void), 
				new Type[] { typeof(string), typeof(object[]) });

			this.internalFireMethod = fireCallback;
			fireCallback.DefineParameter(1, ParameterAttributes.None, "name");
			fireCallback.DefineParameter(2, ParameterAttributes.None, "parameters");
			ilGen = fireCallback.GetILGenerator();

			System.Reflection.Emit.Label callbackLabel = ilGen.DefineLabel();

			//Find EventCallBack method's MethodInfo
			MethodInfo callbackMethod = typeof(ISpySharpCallback).GetMethod ("EventCallback");

			ilGen.Emit(OpCodes.Ldsfld, eventCallBack);
			// While no callback is registered the method branches straight to ret, so events fired
			// before registration are dropped.
			ilGen.Emit(OpCodes.Brfalse_S, callbackLabel);
			ilGen.Emit(OpCodes.Ldsfld, eventCallBack);
			ilGen.Emit(OpCodes.Ldarg_0);
			ilGen.Emit(OpCodes.Ldarg_1);
			// Calls callback.EventCallback(name, parameters) with FireCallback's two arguments
			// passed through unchanged.
			ilGen.Emit(OpCodes.Callvirt, callbackMethod);
			ilGen.MarkLabel(callbackLabel);
			ilGen.Emit(OpCodes.Ret);

			// Create the class
			spySharpManagerClass.CreateType();

		}


		private void GenerateSpySharpEvents(ModuleBuilder module)
		{
			//
			// Create a separate class to handle the events of each distinct object type
			//		
			
			foreach( Type type in this.eventObjectTypes)
			{
				if(!objectEventMap.Contains(type.Name))
				{
					Type tmpType = GenerateSpySharpHandlerType(module, type.Name + "EventHandlers", type);
					if(tmpType != null)
					{
						objectEventMap.Add(type.Name, tmpType );
					}
				}
			}

		}


		private Type GenerateSpySharpHandlerType (ModuleBuilder module, string name, Type type)
		{
			Type result = null;
			// A type with no public events gets no class and this method returns null.
			EventInfo[] events = type.GetEvents();
			if (events.Length > 0)
			{
				TypeBuilder spySharpEventType = null;
				spySharpEventType = module.DefineType(name, TypeAttributes.Public);

				foreach( EventInfo eventInfo in events)
				{
					// The delegate's Invoke method supplies the parameter and return types the
					// generated handler must have.
					MethodInfo handlerMethod = eventInfo.EventHandlerType.GetMethod("Invoke");
					if(handlerMethod != null)
					{
						GenerateSpySharpHandlerMethod (eventInfo.Name, spySharpEventType, handlerMethod );
					}
				}
				// Create the type
				result = spySharpEventType.CreateType();
			}
			return result;
		}

		/// <summary>
		/// Emits a static method whose body, for EventHandler(object sender, EventArgs e) named
		/// "Click", is: ldstr "Click"; ldc.i4.2; newarr object; stloc.0; then ldloc.0, ldc.i4.0,
		/// ldarg.0, stelem.ref and likewise for index 1; then ldloc.0; call FireCallback; ret.
		/// </summary>
		private void GenerateSpySharpHandlerMethod (string eventHandlerName, TypeBuilder eventType, MethodInfo handlerMethod)
		{
			ParameterInfo[] parms = handlerMethod.GetParameters();
			int parmCount = parms.Length;
			Type[] parmTypes = new Type[parmCount];
			for (int i=0; i<parmCount; i++)
			{
				parmTypes[i] = parms[i].ParameterType;
			}
			MethodBuilder spySharpHandler = eventType.DefineMethod(eventHandlerName, MethodAttributes.Static | MethodAttributes.Public,   handlerMethod.ReturnType , parmTypes);
			ILGenerator ilGen = spySharpHandler.GetILGenerator();

			ilGen.DeclareLocal (typeof(object[]));
			if (this.internalFireMethod != null)
			{
				// The name is pushed first and stays on the stack under the later pushes, so it
				// ends up as FireCallback's first argument once the array is loaded.
				ilGen.Emit (OpCodes.Ldstr, eventHandlerName);
			}
			LoadConstant (ilGen, parmCount);
			ilGen.Emit (OpCodes.Newarr, typeof(object));
			ilGen.Emit (OpCodes.Stloc_0);

			ParameterInfo parm;
			for (int i=0; i<parmCount; i++)
			{
				parm = parms[i];
				// Arguments are numbered from 0 because the method is static and has no this,
				// while DefineParameter counts from 1.
				spySharpHandler.DefineParameter ( i + 1, ParameterAttributes.None, parm.Name);
				ilGen.Emit (OpCodes.Ldloc_0);
				LoadConstant (ilGen, i);
				LoadArgument (ilGen, i);
				if (parm.ParameterType.IsValueType)
				{
					// Stelem_Ref stores object references, so value-type arguments such as an int
					// must be boxed first.
					ilGen.Emit (OpCodes.Box, parm.ParameterType);
				}
				ilGen.Emit (OpCodes.Stelem_Ref);
			}

			//Load the callback info
			if (this.internalFireMethod != null)
			{
				ilGen.Emit (OpCodes.Ldloc_0);
				ilGen.Emit (OpCodes.Call, this.internalFireMethod);
			}
			ilGen.Emit (OpCodes.Ret);
		}

		/// <summary>
		/// Values 0 to 8 use the one-byte short forms from ldcOpCodes; anything else, including
		/// negatives, e.g. 12, is emitted as Ldc_I4 with the full value.
		/// </summary>
		private void LoadConstant (ILGenerator generator, int constantValue)
		{
			if (constantValue >=0 && constantValue <= 8)
			{
				generator.Emit (ldcOpCodes[constantValue]);
			}
			else
			{
				generator.Emit (OpCodes.Ldc_I4, constantValue);
			}
		}

		/// <summary>
		/// Indices 0 to 3 use the short forms, 4 to 255 use Ldarg_S with a one-byte operand, and
		/// larger ones fall through to Ldarg.
		/// </summary>
		private void LoadArgument (ILGenerator generator, int argumentIndex)
		{
			if (argumentIndex >=0 && argumentIndex <= 3)
			{
				generator.Emit (ldargOpCodes[argumentIndex]);
			}
			else if (argumentIndex >=4 && argumentIndex <= 255)
			{
				generator.Emit (OpCodes.Ldarg_S, (byte)argumentIndex);
			}
			else
			{
				generator.Emit (OpCodes.Ldarg, argumentIndex);
			}
		}


		/// <summary>
		/// Both tables are filled by the static constructor and are indexed so that the entry at k
		/// handles the value k.
		/// </summary>
		private static OpCode[] ldargOpCodes;
		private static OpCode[] ldcOpCodes;


		#region IDisposable Members and Finialize

		/// <summary>
		/// Work happens only when called from Dispose(); each member is disposed only if it
		/// implements IDisposable, and any exception is written to Trace instead of being thrown.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing == true)
			{
				try
				{
					if (this.spySharpAssembly != null)
					{
						IDisposable disposableAssembly = this.spySharpAssembly as IDisposable;
						if (disposableAssembly != null)
						{
							disposableAssembly.Dispose();
						}
					}

                    if (this.eventObjectTypes != null)
					{
						this.eventObjectTypes = null;
					}
									
					if(this.eventForHandlingList!=null)
					{
						IDisposable disposableList = this.eventForHandlingList as IDisposable;
						if (disposableList != null)
						{
							disposableList.Dispose();
						}
					}

					if(this.objectEventMap!=null)
					{
						IDisposable disposableMap = this.objectEventMap as IDisposable;
						if (disposableMap != null)
						{
							disposableMap.Dispose();
						}
					}
					
					if(this.internalFireMethod!=null)
					{
						IDisposable disposableMethod = this.internalFireMethod as IDisposable;
						if (disposableMethod != null)
						{
							disposableMethod.Dispose();
						}
					}
				}
				catch(Exception err)
				{
					Trace.WriteLine(err);
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose (true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}


	/// <summary>
	/// Managed Class in order to receive .NET event from C++
	/// </summary>
	/// <param name="target"> The targeted object.</param>
	/// <param name="callback">The closure of the handle function</param>
	/// <param name="eventForHandlingList">The list of inteseted event.</param>
	public class SpySharpEventWatcher : IDisposable
	{
		private object eventTarget = null;
		private System.Type spySharpManager = null;
		private System.Reflection.Assembly spySharpAssembly = null;
		private SpySharpCodeGenerator generator = null;

		/// <summary>
		/// A null target makes the tree walk throw; otherwise the target's own type means at least
		/// one type is found and the assembly is built.
		/// </summary>
		public SpySharpEventWatcher( string name , object target, ISpySharpCallback callback, ArrayList eventForHandlingList )
		{
			//Initialize
			this.eventTarget = target;
			spySharpManager = null;
			spySharpAssembly = null;
		
			this.generator = new SpySharpCodeGenerator();

			ArrayList targetList = new ArrayList();
			Hashtable typeTable = new Hashtable();
			GetAllObjectTypes (this.eventTarget, typeTable, targetList);

			int typeCount =typeTable.Count;			
			int targetCount = targetList.Count;
	
			if (typeCount>0)
			{
				Type[] targetTypes = new Type[typeCount];
				object[] targets = new object[targetCount];

				// Hashtable order is unspecified, which does not matter because each type is
				// handled by name.
				typeTable.Values.CopyTo(targetTypes,0);
				targetList.CopyTo(targets,0);
				
				this.spySharpAssembly = generator.CreateSpySharpAssembly(name , targetTypes, eventForHandlingList);
				if( this.spySharpAssembly != null )
				{
					this.spySharpManager = this.spySharpAssembly.GetType("SpySharpManager");
					// The callback is registered before hooking so that the first event raised
					// after hookup already reaches it instead of being dropped.
					RegisterEventCallback(callback);
					HookupAllObjects(targets);
				}
	
			}
		}

		/// <summary>
		/// Depth-first walk: every object is added to objectArray, e.g. a form holding a panel with
		/// two buttons gives four objects but three type names. ContainerControl derives from
		/// Control, so both branches enumerate the Controls collection in the same way.
		/// </summary>
		private void GetAllObjectTypes (object target, Hashtable typeTable, ArrayList objectArray)
		{
			string objectType = target.GetType().Name;
			objectArray.Add (target);
			
			// Each type name is recorded once, keyed by short name only, while the children of
			// every object are walked.
			if (!typeTable.Contains (objectType))
			{
				typeTable.Add (objectType, target.GetType());
			}
			Control parent = target as Control;
			ContainerControl parentContainer = null;
			if ((parentContainer = target as ContainerControl) != null)
			{
				foreach (object child in parentContainer.Controls)
				{
					GetAllObjectTypes (child, typeTable, objectArray);
				}
			}
			else if (parent != null)
			{
				foreach (object child in parent.Controls)
				{
					GetAllObjectTypes (child, typeTable, objectArray);
				}
			}
		}


		private void HookupAllObjects (object[] targets)
		{
			//
			// Hookup all objects in aggregated hierarchy
			//
			foreach (object target in targets)
			{
				generator.HookupEventHandlers(target);
			}
		}

		private void TeardownAllObjects (object[] targets)
		{
			//
			// Tear down all event hooks
			//
			foreach (object target in targets)
			{
				generator.TeardownEventHandlers(target);
			}

		}


		private void RegisterEventCallback (ISpySharpCallback callback)
		{
			object[] parameters = null;
			parameters = new object[] { callback };
			CallManagerMethod("RegisterCallback", parameters);
		}

		/// <summary>
		/// Fails silently when the manager type or the named method is missing; Invoke gets a null
		/// target because the generated methods are static.
		/// </summary>
		private void CallManagerMethod(string methodName, object[] parameters)
		{
			//
			// Reflection-invoke the named static method of "SpySharpManager"
			//

			System.Reflection.MethodInfo connectionMethod = null;
			if (this.spySharpManager != null)
			{
				connectionMethod = this.spySharpManager.GetMethod(methodName);
				if (connectionMethod != null)
				{
					connectionMethod.Invoke(null, parameters);
				}
			}

		}

	

		#region IDisposable Members and Finialize

		/// <summary>
		/// The tree is walked again at dispose time, so the controls torn down are those present
		/// now, not necessarily those hooked at construction. Exceptions are traced rather than
		/// thrown.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing == true)
			{
				try
				{
					object[] targets = null;

					ArrayList targetList = new ArrayList();
					Hashtable typeTable = new Hashtable();
					GetAllObjectTypes (this.eventTarget, typeTable, targetList);
			
					int targetCount = targetList.Count;			
					targets = new object[targetCount];
			
					targetList.CopyTo(targets,0);

					TeardownAllObjects(targets);

					if(this.generator!=null)
					{
						this.generator.Dispose();
					}

										
				}
				catch(Exception err)
				{
					System.Diagnostics.Trace.WriteLine(err);
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose (true);
			GC.SuppressFinalize(this);
		}


		#endregion

	}

}
