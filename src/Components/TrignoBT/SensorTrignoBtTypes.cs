using System;

namespace SolmeLix.Components.TrignoBT
{
    /// <summary>A Bluetooth sensor with hardware revision 14.</summary>
    public class SensorTrignoBtType14 : SensorTrignoBt
    {
        public SensorTrignoBtType14(Guid id, string name) : base(id, name, "14")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 15.</summary>
    public class SensorTrignoBtType15 : SensorTrignoBt
    {
        public SensorTrignoBtType15(Guid id, string name) : base(id, name, "15")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 16.</summary>
    public class SensorTrignoBtType16 : SensorTrignoBt
    {
        public SensorTrignoBtType16(Guid id, string name) : base(id, name, "16")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 17.</summary>
    public class SensorTrignoBtType17 : SensorTrignoBt
    {
        public SensorTrignoBtType17(Guid id, string name) : base(id, name, "17")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 18.</summary>
    public class SensorTrignoBtType18 : SensorTrignoBt
    {
        public SensorTrignoBtType18(Guid id, string name) : base(id, name, "18")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 19.</summary>
    public class SensorTrignoBtType19 : SensorTrignoBt
    {
        public SensorTrignoBtType19(Guid id, string name) : base(id, name, "19")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 20.</summary>
    public class SensorTrignoBtType20 : SensorTrignoBt
    {
        public SensorTrignoBtType20(Guid id, string name) : base(id, name, "20")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 21.</summary>
    public class SensorTrignoBtType21 : SensorTrignoBt
    {
        public SensorTrignoBtType21(Guid id, string name) : base(id, name, "21")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 22.</summary>
    public class SensorTrignoBtType22 : SensorTrignoBt
    {
        public SensorTrignoBtType22(Guid id, string name) : base(id, name, "22")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 23.</summary>
    public class SensorTrignoBtType23 : SensorTrignoBt
    {
        public SensorTrignoBtType23(Guid id, string name) : base(id, name, "23")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 24.</summary>
    public class SensorTrignoBtType24 : SensorTrignoBt
    {
        public SensorTrignoBtType24(Guid id, string name) : base(id, name, "24")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 25.</summary>
    public class SensorTrignoBtType25 : SensorTrignoBt
    {
        public SensorTrignoBtType25(Guid id, string name) : base(id, name, "25")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 26.</summary>
    public class SensorTrignoBtType26 : SensorTrignoBt
    {
        public SensorTrignoBtType26(Guid id, string name) : base(id, name, "26")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 27.</summary>
    public class SensorTrignoBtType27 : SensorTrignoBt
    {
        public SensorTrignoBtType27(Guid id, string name) : base(id, name, "27")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 28.</summary>
    public class SensorTrignoBtType28 : SensorTrignoBt
    {
        public SensorTrignoBtType28(Guid id, string name) : base(id, name, "28")
        {
        }
    }

    /// <summary>A Bluetooth sensor with hardware revision 30.</summary>
    public class SensorTrignoBtType30 : SensorTrignoBt
    {
        public SensorTrignoBtType30(Guid id, string name) : base(id, name, "30")
        {
        }
    }
}
