/*
 * Defines the exceptions raised around loading a module, plus one process-wide registry of
 * shutdown handlers. ModuleLoadExceptionHandlerException carries a nested exception beside the
 * usual inner one, keeps it through serialization and prints both. ModuleUninitializer is a single
 * Stack of EventHandler delegates: AddHandler pushes onto it under a static lock. When the
 * AppDomain unloads or the process exits, SingletonDomainUnload takes the same lock and invokes
 * every pushed handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Reflection.Emit;
using System.Threading;

using System.Runtime.Serialization;

namespace b
{
  /// <summary>
  /// Adds nothing to System.Exception; each constructor passes its arguments straight to the base.
  /// </summary>
  [Serializable]
  class Exception : System.Exception
  {
    protected Exception(SerializationInfo info, StreamingContext context) : base( info, context)
    {
    }

    public Exception(string message, System.Exception innerException) : base(message, innerException)
    {
    }

    public Exception(string message) : base(message)
    {
    }
  }

  [Serializable]
  class ModuleLoadException : System.Exception
  {
      // Fields
      public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

      // Methods
      protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
      }

      public ModuleLoadException(string message, System.Exception innerException)
          : base(message, innerException)
      {
      }

      public ModuleLoadException(string message) : base(message)
      {
      }
  }

  [Serializable]
  class ModuleLoadExceptionHandlerException : ModuleLoadException
  {
      // Fields
      private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
      /// <summary>
      /// Holds a second failure kept beside InnerException, which holds the primary one; it may be
      /// null.
      /// </summary>
      private System.Exception nestedException;

      // Methods
      protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
          : base(info, context)
      {
          // Reads back the value GetObjectData stores under the same "NestedException" key, so
          // both sides must keep that key identical.
          this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
          GC.KeepAlive(this);
      }

      public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException)
          : base(message, innerException)
      {
          this.NestedException = nestedException;
      }

      [SecurityCritical]
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
          base.GetObjectData(info, context);
          info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
          GC.KeepAlive(this);
      }

      /// <summary>
      /// Fills formatString with the runtime type, the message, the inner exception text and the
      /// nested exception text, in that order. A null part becomes an empty string, so a missing
      /// nested exception still prints its start and end markers with nothing between them.
      /// </summary>
      public override string ToString()
      {
          string innerExceptionText;
          string nestedExceptionText;
          if (base.InnerException != null)
          {
              innerExceptionText = base.InnerException.ToString();
          }
          else
          {
              innerExceptionText = string.Empty;
          }
          if (this.NestedException != null)
          {
              nestedExceptionText = this.NestedException.ToString();
          }
          else
          {
              nestedExceptionText = string.Empty;
          }
          object[] args = new object[4];
          // GetType returns the runtime type, so a subclass prints its own name in the first slot.
          Type type = base.GetType();
          args[0] = type;
          string value;
          if (base.Message != null)
          {
              value = base.Message;
          }
          else
          {
              value = string.Empty;
          }
          args[1] = value;
          if (innerExceptionText != null)
          {
              value = innerExceptionText;
          }
          else
          {
              value = string.Empty;
          }
          args[2] = value;
          if (nestedExceptionText != null)
          {
              value = nestedExceptionText;
          }
          else
          {
              value = string.Empty;
          }
          args[3] = value;
          string text = string.Format(
              formatString,
              args);
          GC.KeepAlive(this);
          return text;
      }

      // Properties
      public System.Exception NestedException
      {
          get
          {
              return this.nestedException;
          }
          set
          {
              this.nestedException = value;
          }
      }
  }



  class ModuleUninitializer:Stack
  {
    /// <summary>
    /// Shared by AddHandler and SingletonDomainUnload so a handler is not pushed while the stack is
    /// being enumerated.
    /// </summary>
    static object _lock=new object();

    static internal ModuleUninitializer _ModuleUninitializer;

    [SecurityCritical]
    static ModuleUninitializer()
    {
      // Created once, on first use of the type; the private constructor then subscribes to the
      // shutdown events.
      _ModuleUninitializer = new ModuleUninitializer();
    }

    // Methods
    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
        EventHandler applicationExitHandler = new EventHandler(this.SingletonDomainUnload);
        // The same delegate is attached to both events, so the handlers run for whichever is
        // raised, and again if both are.
        AppDomain.CurrentDomain.DomainUnload += applicationExitHandler;
        AppDomain.CurrentDomain.ProcessExit += applicationExitHandler;
    }

    [SecurityCritical, PrePrepareMethod]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
        bool lockTaken = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The ref flag turns true only once the lock is held, so the finally block releases
            // only a lock actually taken.
            Monitor.Enter(_lock, ref lockTaken);
            // Stack enumerates from the top, so handlers run newest first: after pushing A then B,
            // B runs before A. Handlers stay on the stack after running.
            foreach (EventHandler handler in this)
            {
                handler(source, arguments);
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(_lock);
            }
        }
    }
    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
        bool lockTaken = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(_lock, ref lockTaken);   
            // Prepares the delegate ahead of time, before it is stored for the later unload path.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
            this.Push(handler);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(_lock);
            }
        }
    }
  }

  /// <summary>
  /// Besides the serialization constructor it has only a parameterless one, so it carries the
  /// default System.Exception message.
  /// </summary>
  [Serializable]
  class OpenMPWithMultipleAppdomainsException : System.Exception
  {
      // Methods
      protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
          : base(info, context)
      {
      }

      public OpenMPWithMultipleAppdomainsException()
      {
      }
  }
}
