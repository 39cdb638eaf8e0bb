namespace PHP.ControlFlow.Framework.TypeAnalysis {
    /// <summary>
    /// Enumerates different runtime PHP value types.
    /// </summary>
    public enum PhpTypeCode : byte {

        /// <summary>
        /// Represents <B>true</B> PHP value.
        /// </summary>
        True = 5,

        /// <summary>
        /// Represents <B>false</B> PHP value.
        /// </summary>
        False = 4,

        /// <summary>
        /// Represents <B>null</B> PHP value.
        /// </summary>
        Null = 11,
        
        /// <summary>
        /// Represents any object w/o specifying its class.
        /// </summary>
        UnknownObject = 12,
        
        /// <summary>
        /// Represents any type.
        /// </summary>
        Unknown = 14,

        /// <summary>
        /// Represents 32-bit integer PHP value.
        /// </summary>
        Integer = 2,

        /// <summary>
        /// Represents arbitrary large native integer PHP value.
        /// </summary>
        LongInt = 3,

        /// <summary>
        /// Represents <see cref="System.Double"/> PHP value.
        /// </summary>
        Double = 6,

        /// <summary>
        /// Represents <see cref="System.String"/> PHP value.
        /// </summary>
        String = 1,

        /// <summary>
        /// Represents PHP array PHP value.
        /// </summary>
        PhpArray = 8,

        /// <summary>
        /// Represents PHP object of arbitrary,
        /// but known type.
        /// </summary>
        Object = 7,

        /// <summary>
        /// Represents PHP resource value (not supported).
        /// </summary>
        PhpResource = 9,
        
        /// <summary>
        /// Represents callable PHP value.
        /// </summary>
        PhpCallable = 10,

        /// <summary>
        /// Maximal value of all values of this enumeration.
        /// </summary>
        MaxValue = Unknown
    }
}
