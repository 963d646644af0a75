namespace EzConnectMobileForms
{
    /// <summary>
    /// Values count up from zero in declaration order, so inserting, removing or reordering a
    /// member shifts every identifier after it.
    /// </summary>
    public enum SettingIdEnum
    {
        /// <summary>
        /// This is the first member and so has the value zero; it must stay first.
        /// </summary>
        ProductID,                  //Read only - don't care

        //*****FIRST ITEM MUST BE ZERO
        SerialNumber,               //Read only - don't care
        RevisionNbr,                //Read only - don't care
        /// <summary>
        /// The trailing notes record how each setting is accessed, such as read only, read/reset,
        /// read/write, write only or display.
        /// </summary>
        CurrentData,                //Display

        Pump1RunMinutes,            //Read/Reset
        Pump2RunMinutes,            //Read/Reset
        Pump1CycleCount,            //Read/Reset
        Pump2CycleCount,            //Read/Reset

        AlarmCount,                 //Read/Reset
        OverrideCount,              //Read/Reset
        CLevelFreq,                 //Display
        CLevelErrorCount,           //Read/Reset
        PORCount,                   //Read/Reset
        NonPORCount,                //Read/Reset
        SystemStatus,               //Read only
        Pump1Status,                //Read only
        Pump2Status,                //Read only
        OperatingMode,              //Display
        Pump1HOA,                   //Display
        Pump2HOA,                   //Display
        StopLevel,                  //Display
        StartLevel,                 //Display
        OverrideLevel,              //Display
        AlarmLevel,                 //Display
        PumpConfig,                 //Display
        Dosing,                     //Display
        PumpDirection,              //Display
        PumpSequence,               //Display
        TimeDoseOnTime,             //Display
        TimeDoseOffTime,            //Display
        OverrideTDOnTime,           //Display
        OverrideTDOffTime,          //Display
        MaxLevel,                   //Display
        SensorUnits,                //Display
        /// <summary>
        /// Members from here to the end of the list are numbered from their position, so adding a
        /// member above this point renumbers all of them.
        /// </summary>
        CurrentDateTime,            //Read/Write
        LatestRecordWritten,        //Read only
        /// <summary>
        /// Placeholder entries still take a value, and removing one would shift the identifiers
        /// that follow it.
        /// </summary>
        PlaceHolder,                //Write only
        RecordIndex,                //Read/Write
        /// <summary>
        /// The LE members appear to be the fields of a single event record, selected through
        /// RecordIndex.
        /// </summary>
        LEEventType,                //Read only
        LESystemStatus,             //Read only
        LECurrentLevel,             //Read only
        LECLevelErrCnt,             //Read only
        LENonPOR,                   //Read only
        LEPump1Minutes,             //Read only
        LEPump1CycleCnt,            //Read only
        LEPOR,                      //Read only
        LEPump2Minutes,             //Read only
        LEPmp2CycleCnt,             //Read only
        LEOvrrideLevelCnt,          //Read only
        LERedunAlarmCnt,            //Read only
        LERedunStopCnt,             //Read only
        LEDateTime,                 //Read only
        LogServiceCall,             //Write only
        LatestServRecIndex,         //Read only
        ServRecPlaceHolder,         //Write only
        ServRecIndex,               //Read/Write
        /// <summary>
        /// The service-call record fields follow, selected through ServRecIndex.
        /// </summary>
        SvcDateTime,                //Read only
        ModBusAddr,                 //Read/Write
        BaudRate,                   //Read/Write
        MessageResponseDelay,       //Read/Write
        ModbusPassword,             //Write only
        Pump1Driver,                //Read/Write
        Pump2Driver,                //Read/Write
        AlarmDriver,                //Read/Write
        RedunAlarmFloat,            //Read/Write
        RedunStopFloat,             //Read/Write
        OpRange,                    //Read/Write
        ReadEvent,                  //Write only
        ReadService,                //Write only
        BlueToothStatus,            //Read only

        /// <summary>
        /// This holds the count of real identifiers, so it must stay last and fits a loop bound or
        /// an array length.
        /// </summary>
        MaxSettingIDEnum
    };

    /// <summary>
    /// The member order sets each numeric value, so any stored or transmitted value depends on
    /// keeping this order.
    /// </summary>
    public enum SettingTypeEnum
    {
        PumpStatus,
        Number,
        PumpRunTime,
        PumpCycleCount,
        Text,
        HoaState,
        PumpConfiguration,
        PumpingDirection,
        PumpingOperation,
        PumpSequence,
        SensorUnits,
        PumpRunTimeEdit,
        LevelTransmitter,
        SensorNumber,
    };

    public enum PumpStatusEnum
    {
        Idle,
        Running
    };

    public enum PumpHoaEnum
    {
        Off,
        Hand,
        Auto
    };

    public enum PumpConfigurationEnum
    {
        Simplex,
        Duplex,
    };

    public enum PumpingDirectionEnum
    {
        Down,
        Up
    };

    public enum PumpingOperationEnum
    {
        Demand,
        Timed
    };

    public enum PumpSequenceEnum
    {
        Alternate,
        TwoAndOne,
        OneAndTwo
    };

    public enum UnitsOfMeasureEnum
    {
        Inches,
        Centimeters,
        TenthsOfInches
    };

    public enum LevelTransmitterEnum
    {
        LT_40,
        LT_100
    };

    /// <summary>
    /// These members are numbered separately from SettingIdEnum and do not share its values.
    /// </summary>
    public enum PumpSettingsEnum
    {
        DosingMode,
        PumpConfig,
        PumpDirection,
        PumpSequence,
        TimeDoseOnTime,
        TimeDoseOffTime,
        OverrideTDOnTime,
        OverrideTDOffTime
    };

    /// <summary>
    /// This ordering is independent of SettingIdEnum, so a member here does not map to the setting
    /// with the same name by value.
    /// </summary>
    public enum LevelSettingsEnum
    {
        SensorUnits,
        LevelTransmitter_MaxLevel,
        Gauge_OpRange,
        AlarmLevel,
        OverrideLevel,
        StartLevel,
        StopLevel
    };

    /// <summary>
    /// Members are grouped as disconnected, connecting and connected states.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        DisconnectedIncorrectPasswordSequence,
        DisconnectedError,

        Connecting,

        Connected,
        ConnectedPasswordVerified,
        ConnectedWritingData,
        ConnectedLoadingData,
        ConnectedLoadingDataSuccessful,
    };

    /// <summary>
    /// Undefined has the value zero and is therefore what an unset field holds.
    /// </summary>
    public enum ConnectionStateErrors
    {
        Undefined,
        Communication_Error,
        No_Matching_Service_Discovered,
        No_Matching_Characteristic_Discovered,
        Device_Failed_To_Connect,
        Failed_To_Load_Settings
    };

}
