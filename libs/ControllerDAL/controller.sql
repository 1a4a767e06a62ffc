-- 配料控制器数据库（PostgreSQL）
-- psql -h 127.0.0.1 -U postgres -d controller -f controller.sql

-- 工单  State: 0 新建, 1 可下发, 2 生产中, 3 完成
CREATE TABLE IF NOT EXISTS WorkOrder (
    WorkOrderNo varchar(50) PRIMARY KEY,
    MachineID   int,
    LineNo      varchar(20),
    Batch       int,
    State       int,
    Sort        int,
    CreateTime  timestamp DEFAULT now()
);

-- 工单配方明细
CREATE TABLE IF NOT EXISTS FormulaDetail (
    Id          serial PRIMARY KEY,
    WorkOrderNo varchar(50),
    ScaleType   int,
    Section     int,
    MaterialNo  varchar(50),
    TankNo      varchar(20),
    SetValue    double precision
);

-- 料桶库存
CREATE TABLE IF NOT EXISTS BucketStock (
    MachineID   int,
    ChannelType int,
    PlcBucketNo int,
    MaterialNo  varchar(50),
    Qty         double precision,
    PRIMARY KEY (MachineID, ChannelType, PlcBucketNo)
);

-- 称量记录
CREATE TABLE IF NOT EXISTS WeighingRecord (
    Id          serial PRIMARY KEY,
    WorkOrderNo varchar(50),
    Batch       int,
    ScaleType   int,
    MaterialNo  varchar(50),
    SetValue    double precision,
    WeighValue  double precision,
    RecordTime  timestamp DEFAULT now()
);

-- 应用配置
CREATE TABLE IF NOT EXISTS AppConfig (
    ConfigKey   varchar(100) PRIMARY KEY,
    ConfigValue varchar(500)
);
