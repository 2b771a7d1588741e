using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Configuration.Install;


namespace PerformanceCounterTools
{
  #region Attributes

  /// <summary>
  /// An attribute that is decorated onto properties to signify that they
  /// represent a performance counter in a type that is used with by the PerfCounterUtil
  /// class.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public class PerfCounterAttribute : Attribute
  {
    /// <summary>
    /// Name must match the counter's name in the category. A base counter, when needed, is named
    /// Name + " Base".
    /// </summary>
    public PerfCounterAttribute( string name, string helpText, PerformanceCounterType pct )
    {
      this.Name = name;
      this.HelpText = helpText;
      this.CounterType = pct;
    }

    public string Name { get; set; }
    public string HelpText { get; set; }
    public PerformanceCounterType CounterType { get; set; }
  }

  #endregion

  #region Counter Classes

  /// <summary>
  /// Base class for single counter based counter types.
  /// </summary>
  public abstract class SinglePerfCounterBase
  {
    protected readonly PerformanceCounter _counter;

    public PerformanceCounter Counter { get { return _counter; } }

    protected SinglePerfCounterBase( PerformanceCounter counter )
    {
      _counter = counter;
    }

    /// <summary>
    /// A helper to increment the counter by one.
    /// </summary>
    public void Increment() { _counter.Increment(); }
    /// <summary>
    /// A helper to decrement the counter by one.
    /// </summary>
    public void Decrement() { _counter.Decrement(); }
    /// <summary>
    /// A helper to increment the counter by a particular value.
    /// </summary>
    public void IncrementBy( long count ) { _counter.IncrementBy( count ); }
    /// <summary>
    /// A helper to set the counter to a new value.
    /// </summary>
    public void SetTo( long newValue ) { _counter.RawValue = newValue; }
  }

  /// <summary>
  /// Base class for double-counter based counter types.
  /// </summary>
  public abstract class DoublePerfCounterBase
  {
    /// <summary>
    /// Pairs a value counter with its base counter. Windows computes the displayed value from the
    /// deltas of both, so they must always be updated together.
    /// </summary>
    protected readonly PerformanceCounter _counter;
    protected readonly PerformanceCounter _baseCounter;

    public PerformanceCounter Counter { get { return _counter; } }
    public PerformanceCounter BaseCounter { get { return _baseCounter; } }

    protected DoublePerfCounterBase( PerformanceCounter counter, PerformanceCounter baseCounter )
    {
      _counter = counter;
      _baseCounter = baseCounter;
    }

    /// <summary>
    /// The two updates are separate calls, not one atomic step. A reader between them can see one
    /// changed and not the other.
    /// </summary>
    public void IncrementBy( long count, long baseCount )
    {
      _counter.IncrementBy( count );
      _baseCounter.IncrementBy( baseCount );
    }

    public void SetTo( long newValue, long newBaseValue )
    {
      _counter.RawValue = newValue;
      _baseCounter.RawValue = newBaseValue;
    }
  }

  /// <summary>
  /// Helper class that emulates the AverageCount64PerformanceCounter type in the SDS v2.x
  /// PerformanceCounterGenerator project.
  /// </summary>
  public class AverageCountPerformanceCounter : DoublePerfCounterBase
  {
    public AverageCountPerformanceCounter( PerformanceCounter counter, PerformanceCounter baseCounter )
    : base( counter, baseCounter )
    {
    }

    /// <summary>
    /// Displays the counter delta divided by the base delta. Example: 30 items over 3 operations
    /// reads as 10 per operation.
    /// </summary>
    public void OperationCompleted( long itemsProcessed, long operationsPerformed )
    {
      this.IncrementBy( itemsProcessed, operationsPerformed );
    }
  }

  /// <summary>
  /// Helper class that emulates the AverageTimer32PerformanceCounter type in
  /// the SDS v2.x PerformanceCounterGenerator project
  /// </summary>
  public class AverageTimerPerformanceCounter : DoublePerfCounterBase
  {
    public AverageTimerPerformanceCounter( PerformanceCounter counter, PerformanceCounter baseCounter )
    : base( counter, baseCounter )
    {
    }

    /// <summary>
    /// ElapsedTicks are Stopwatch ticks, based on Stopwatch.Frequency. These are not TimeSpan's 100
    /// ns ticks.
    /// </summary>
    public void OperationCompleted( Stopwatch timer )
    {
      OperationCompleted( timer.ElapsedTicks );
    }

    /// <summary>
    /// Counts as a single operation.
    /// </summary>
    public void OperationCompleted( long totalTicks )
    {
      OperationCompleted( totalTicks, 1 );
    }

    public void OperationCompleted( Stopwatch timer, long operationsPerformed )
    {
      OperationCompleted( timer.ElapsedTicks, operationsPerformed );
    }

    public void OperationCompleted( long totalTicks, long operationsPerformed )
    {
      this.IncrementBy( totalTicks, operationsPerformed );
    }
  }

  /// <summary>
  /// Helper class that emulates the NumberOfItems32PerformanceCounter type in the SDS v2.x
  /// PerformanceCounterGenerator project
  /// </summary>
  public class BasicCounterPerformanceCounter : SinglePerfCounterBase
  {
    public BasicCounterPerformanceCounter( PerformanceCounter counter )
    : base( counter )
    {
    }

    /// <summary>
    /// Allow the counter to be reset back to 0
    /// </summary>
    public void Reset()
    {
      _counter.RawValue = 0;
    }
  }

  /// <summary>
  /// Helper class that emulates the CounterMultiTimerPerformanceCounter type
  /// in the SDS v2.x PerformanceCounterGenerator project.
  /// </summary>
  public class CounterMultiTimerPerformanceCounter : DoublePerfCounterBase
  {
    public CounterMultiTimerPerformanceCounter( PerformanceCounter counter, PerformanceCounter baseCounter )
    : base( counter, baseCounter )
    {
    }

    // convert a Stopwatch to ticks
    private static long GetTicksFromStopwatch( Stopwatch s )
    {
      return s.ElapsedTicks;
    }

    /// <summary>
    /// Feeds Stopwatch ticks. Use the 100Ns variant for TimeSpan ticks.
    /// </summary>
    public void OperationCompleted( Stopwatch activeTime )
    {
      OperationCompleted( GetTicksFromStopwatch( activeTime ) );
    }

    public void OperationCompleted( long activeTime_nativeTicks )
    {
      OperationCompleted( activeTime_nativeTicks, 1 );
    }

    public void OperationCompleted( Stopwatch activeTime, long operationsPerformed )
    {
      OperationCompleted( GetTicksFromStopwatch( activeTime ), operationsPerformed );
    }

    public void OperationCompleted( long activeTime_nativeTicks, long operationsPerformed )
    {
      this.IncrementBy( activeTime_nativeTicks, operationsPerformed );
    }
  }

  /// <summary>
  /// Helper class that emulates the CounterMultiTimer100NsPerformanceCounter type in the
  /// SDS v2.x PerformanceCounterGenerator project.
  /// </summary>
  public class CounterMultiTimer100NsPerformanceCounter : DoublePerfCounterBase
  {
    public CounterMultiTimer100NsPerformanceCounter( PerformanceCounter counter, PerformanceCounter baseCounter )
    : base( counter, baseCounter )
    {
    }

    /// <summary>
    /// TimeSpan.Ticks are 100 ns units, so 1 ms adds 10,000.
    /// </summary>
    public void OperationCompleted( TimeSpan activeTime )
    {
      OperationCompleted( activeTime.Ticks );
    }

    public void OperationCompleted( long activeTime_nativeTicks )
    {
      OperationCompleted( activeTime_nativeTicks, 1 );
    }

    public void OperationCompleted( TimeSpan activeTime, long operationsPerformed )
    {
      OperationCompleted( activeTime.Ticks, operationsPerformed );
    }

    public void OperationCompleted( long activeTime_nativeTicks, long operationsPerformed )
    {
      this.IncrementBy( activeTime_nativeTicks, operationsPerformed );
    }
  }

  /// <summary>
  /// Helper class for the ElapsedTime type counter
  /// </summary>
  public class ElapsedTimePerformanceCounter : SinglePerfCounterBase
  {
    public ElapsedTimePerformanceCounter( PerformanceCounter counter )
    : base( counter )
    {
    }

    // I'd prefer to not have to expose the "native" ticks to my users,
    // so the following eliminates that access-path
    public new void IncrementBy( long nativeTicks )
    {
      base.IncrementBy( nativeTicks );
    }

    /// <summary>
    /// Increment by the elapsed native ticks from the supplied stop watch
    /// </summary>
    /// <param name="sw"></param>
    public void IncrementBy( Stopwatch sw )
    {
      this.IncrementBy( sw.ElapsedTicks );
    }
  }

  /// <summary>
  /// Helper class that emulates the RawFraction and SampleFraction types
  /// in the SDS v2.x PerformanceCounterGenerator project.
  /// </summary>
  public class BasicRatioPerformanceCounter : DoublePerfCounterBase
  {
    public BasicRatioPerformanceCounter( PerformanceCounter counter, PerformanceCounter baseCounter )
    : base( counter, baseCounter )
    {
    }

    /// <summary>
    /// Signals that the "interesting" action has happenned
    /// </summary>
    public void Hit()
    {
      this.IncrementBy( 1, 1 );
    }
    /// <summary>
    /// Signals that the "uninteresting" action has happenned
    /// </summary>
    public void Miss()
    {
      this.IncrementBy( 0, 1 );
    }
  }

  /// <summary>
  /// Helper class that emulates the Timer100Ns type
  /// in the SDS v2.x PerformanceCounterGenerator project.
  /// </summary>
  public class Timer100NsPerformanceCounter : SinglePerfCounterBase
  {
    public Timer100NsPerformanceCounter( PerformanceCounter counter )
    : base( counter )
    {
    }

    // I'd prefer to not have to expose the "native" ticks to my users,
    // so the following eliminates that access-path
    public new void IncrementBy( long nativeTicks )
    {
      base.IncrementBy( nativeTicks );
    }

    /// <summary>
    /// A helper method to increment the counter by a specific time-span
    /// </summary>
    /// <param name="ts"></param>
    public void IncrementBy( TimeSpan ts )
    {
      this.IncrementBy( ts.Ticks );
    }
  }

  #endregion

  /// <summary>
  /// Utility methods to create/destroy and use performance counters.
  /// </summary>
  public static class PerfCounterUtil
  {
    /// <summary>
    /// Re-register the performance counters if the category does not
    /// exist.  This is normally tied to app-startup to make sure that
    /// the counters exist. If they do, and the counters take too long
    /// time to initialize on a particular machine, the app will not
    /// finish starting until they are initialized.
    /// The suggested way to use this is to cache the answer and substitute
    /// a suitable counter-class if it takes too long.
    /// </summary>
    /// <param name="categoryName"></param>
    /// <param name="categoryHelp"></param>
    /// <param name="categoryType"></param>
    /// <param name="counterClass"></param>
    public static void EnsureRegistered( string categoryName, string categoryHelp, PerformanceCounterCategoryType categoryType, Type counterClass )
    {
      // Only the category's existence is checked. If an existing category has a different counter
      // set, it is left as it is, and ForceRegister is needed to replace it.
      if (!PerformanceCounterCategory.Exists( categoryName ))
      {
        // Call into the same method used in install utilities to keep the
        // same logic applied in both places.
        DoRegister( categoryName, categoryHelp, categoryType, counterClass );
      }
    }

    /// <summary>
    /// Removes a counter category if it exists.
    /// </summary>
    /// <param name="categoryName"></param>
    public static void Unregister( string categoryName )
    {
      DoUnregister( categoryName );
    }

    /// <summary>
    /// Forces a re-creation of the counter category on the machine.  If the category
    /// exists, it will be deleted.  The values in the counters will be lost.
    /// </summary>
    /// <param name="categoryName"></param>
    /// <param name="categoryHelp"></param>
    /// <param name="categoryType"></param>
    /// <param name="counterClass"></param>
    public static void ForceRegister( string categoryName, string categoryHelp, PerformanceCounterCategoryType categoryType, Type counterClass )
    {
      // If Create fails after the delete, the category is left missing entirely.
      DoUnregister( categoryName );
      DoRegister( categoryName, categoryHelp, categoryType, counterClass );
    }

    /// <summary>
    /// Create the performance counter category on the machine the service is installed on
    /// and remove it on the machine on which it is uninstalled.
    /// </summary>
    /// <param name="parent">The parent installer instance - this should be the same component within which
    /// there is a ServiceInstaller created for the service.</param>
    /// <param name="categoryName">The counter category name.</param>
    /// <param name="helpText">The counter category help.</param>
    /// <param name="categoryType">The scope of the performance counter category.</param>
    /// <param name="counterClass">The type that contains the counter properties.</param>
    public static PerformanceCounterInstaller CreateInstaller( Installer parent, string categoryName, string helpText, PerformanceCounterCategoryType categoryType, Type counterClass )
    {
      // The installer is added to parent, which then runs it during install and uninstall.
      var ci = new PerformanceCounterInstaller();

      ci.CategoryType = categoryType;
      ci.CategoryName = categoryName;
      ci.CategoryHelp = helpText;
      ci.Counters.AddRange( GetCounterCreationData( counterClass ) );

      parent.Installers.Add( ci );
      return ci;
    }

    /// <summary>
    /// register the performance counters
    /// </summary>
    /// <param name="categoryName"></param>
    /// <param name="categoryHelp"></param>
    /// <param name="categoryType"></param>
    /// <param name="counterClass"></param>
    private static void DoRegister( string categoryName, string categoryHelp, PerformanceCounterCategoryType categoryType, Type counterClass )
    {
      CounterCreationDataCollection ctrCreationData = GetCounterCreationData( counterClass );
      PerformanceCounterCategory.Create( categoryName, categoryHelp, categoryType, ctrCreationData );
    }

    /// <summary>
    /// Remove the category of counters from the machine.
    /// </summary>
    /// <param name="categoryName"></param>
    private static void DoUnregister( string categoryName )
    {
      // Does nothing if the category is missing. The deletion is reported on the console.
      if (PerformanceCounterCategory.Exists( categoryName ))
      {
        Console.WriteLine( string.Format( "Deleting performance counter category '{0}'", categoryName ) );
        PerformanceCounterCategory.Delete( categoryName );
      }
    }

    /// <summary>
    /// Returns the base counter-type (if any) that must accompany a value counter. If the
    /// counter-type supplied does not require a base-counter, returns false.
    /// </summary>
    /// <param name="counterType"></param>
    /// <param name="baseType"></param>
    /// <returns></returns>
    private static bool GetBaseCounterType( PerformanceCounterType counterType, out PerformanceCounterType baseType )
    {
      // Lists the counter types that need a companion base counter. Every other type is treated as
      // standalone.
      switch (counterType)
      {
        case PerformanceCounterType.AverageTimer32:
        case PerformanceCounterType.AverageCount64:
          baseType = PerformanceCounterType.AverageBase;
          return true;

        case PerformanceCounterType.CounterMultiTimer:
        case PerformanceCounterType.CounterMultiTimer100Ns:
        case PerformanceCounterType.CounterMultiTimerInverse:
        case PerformanceCounterType.CounterMultiTimer100NsInverse:
          baseType = PerformanceCounterType.CounterMultiBase;
          return true;

        case PerformanceCounterType.RawFraction:
          baseType = PerformanceCounterType.RawBase;
          return true;

        case PerformanceCounterType.SampleFraction:
          baseType = PerformanceCounterType.SampleBase;
          return true;

        default:
          // add a default define to satisfy compile requirements
          baseType = PerformanceCounterType.NumberOfItemsHEX32;
          return false;
      }
    }

    /// <summary>
    /// Starting with a simple type that has a collection of properties, each
    /// with a custom 'PerfCounterAttribute', create a class with properties
    /// that also have performance counters.  The passed in type should not
    /// create any performance counters itself, just serve up the definitions.
    /// This is done to allow a polymorphic PerformanceCounter set to be generated.
    /// 
    /// Note that the properties that will be added to the new type will
    /// be of a type defined and described in the System.Diagnostics namespace
    /// but include a supplemental point to support "average" type counters.
    /// </summary>
    /// <param name="categoryName"></param>
    /// <param name="instanceName"></param>
    /// <param name="readOnly"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T OpenPerformanceCounters<T>( string categoryName, string instanceName, bool readOnly ) where T : class, new()
    {
      // An empty instance name opens the single-instance counter.
      if (instanceName == null) instanceName = "";

      object objResult = new T();

      // configure the device stats mini-struct
      foreach (PropertyInfo prop in typeof( T ).GetProperties( BindingFlags.Instance | BindingFlags.Public ))
      {
        // Inherited attributes count. Only the first attribute is used, and properties without one
        // are skipped.
        var ctrAttrs = (PerfCounterAttribute[])prop.GetCustomAttributes( typeof( PerfCounterAttribute ), true );
        if (ctrAttrs.Length == 0) continue;

        PerfCounterAttribute ctrAttr = ctrAttrs[ 0 ];

        PerformanceCounter ctr = new PerformanceCounter( categoryName, ctrAttr.Name, instanceName, readOnly );
        PerformanceCounter baseCtr = null;

        PerformanceCounterType baseCtrType;

        object value;

        if (GetBaseCounterType( ctrAttr.CounterType, out baseCtrType ))
        {
          baseCtr = new PerformanceCounter( categoryName, ctrAttr.Name + " Base", instanceName, readOnly );
          // The property type needs a public constructor taking (counter, baseCounter) when the
          // counter type needs a base, and (counter) otherwise. Without it, Activator throws.
          value = Activator.CreateInstance( prop.PropertyType, new object[]
          {
            ctr,
            baseCtr
          } );
        }
        else
        {
          value = Activator.CreateInstance( prop.PropertyType, new object[]
          {
            ctr
          } );
        }

        // Each counter property needs a public setter.
        prop.SetValue( objResult, value, null );
      }

      return (T)objResult;
    }

    /// <summary>
    /// Given a specific type that has the counters defined by properties, return the creation data.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    private static CounterCreationDataCollection GetCounterCreationData( Type t )
    {
      var ctrCreationData = new CounterCreationDataCollection();

      foreach (PropertyInfo prop in t.GetProperties( BindingFlags.Instance | BindingFlags.Public ))
      {
        var ctrAttrs = (PerfCounterAttribute[])prop.GetCustomAttributes( typeof( PerfCounterAttribute ), true );
        if (ctrAttrs.Length == 0) continue;

        PerfCounterAttribute ctrAttr = ctrAttrs[ 0 ];

        // pri/primary counter first
        ctrCreationData.Add( new CounterCreationData( ctrAttr.Name, ctrAttr.HelpText, ctrAttr.CounterType ) );

        PerformanceCounterType baseCtrType;
        if (GetBaseCounterType( ctrAttr.CounterType, out baseCtrType ))
        {
          // Base counters are created with empty help text.
          ctrCreationData.Add( new CounterCreationData( ctrAttr.Name + " Base", "", baseCtrType ) );
        }
      }

      return ctrCreationData;
    }
  }
}
