using PHP.ControlFlow.Analyses.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// This class represents reference to the routine. Routine is function or user method. Reference contains
    /// <see cref="IRoutineTypesInfo"/> object, that carry information about the function or method.
    /// </summary>
    public sealed class RoutineReference
    {
        /// <summary>
        /// Constructor that constructs object with given <see cref="IRoutineTypesInfo"/> object and a flag
        /// indicating if the reference includes all overrides (class methods).
        /// </summary>
        public RoutineReference(IRoutineTypesInfo routineInfo, bool includesOverrides = false)
        {
            // A null routine info is replaced by the shared unknown instance, so the properties
            // below can compare against that instance by reference and never see null.
            this.RoutineTypesInfo = routineInfo ?? UnknownRoutineTypesInfo.Instance;
            this.IncludesOverrides = includesOverrides;
        }

        /// <summary>
        /// This property returns true, when reference represent known reference (single user function or method
        /// not hint with inherited methods).
        /// </summary>
        public bool IsKnownRoutine
        {
            get
            {
                // Known means a real routine info and no overrides; a reference carrying overrides
                // is a hint instead, so these two properties are never both true.
                return this.RoutineTypesInfo != UnknownRoutineTypesInfo.Instance && this.IncludesOverrides == false;
            }
        }

        /// <summary>
        /// This property returns true, when reference represent hint (method or function, that is inherited as
        /// method of object, that is declared as different type).
        /// </summary>
        public bool IsHint
        {
            get
            {
                // Same test as IsKnownRoutine with the overrides flag inverted; an unknown routine
                // is neither known nor a hint.
                return this.RoutineTypesInfo != UnknownRoutineTypesInfo.Instance && this.IncludesOverrides == true;
            }
        }

        /// <summary>
        /// Gets or sets object with routine type information.
        /// </summary>
        public IRoutineTypesInfo RoutineTypesInfo { get; set; }

        /// <summary>
        /// Gets or sets flag indicating, if the reference includes all overrides of routine (class methods).
        /// </summary>
        public bool IncludesOverrides { get; set; }
    }
}
