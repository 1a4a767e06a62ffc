-- 试运行数据：每条线两个工单（两个料段），料桶库存
DELETE FROM WorkOrder WHERE MachineID = 1;
DELETE FROM FormulaDetail WHERE WorkOrderNo LIKE 'WO-%';
DELETE FROM BucketStock WHERE MachineID = 1;
INSERT INTO WorkOrder (WorkOrderNo, MachineID, LineNo, Batch, State, Sort) VALUES
 ('WO-A1', 1, 'A', 2, 1, 1), ('WO-A2', 1, 'A', 1, 1, 2),
 ('WO-B1', 1, 'B', 2, 1, 1), ('WO-B2', 1, 'B', 1, 1, 2);
INSERT INTO FormulaDetail (WorkOrderNo, ScaleType, Section, MaterialNo, TankNo, SetValue)
SELECT w, s, sec, 'MAT' || s || sec, 'T' || s || sec, 10 * s + sec
FROM unnest(ARRAY['WO-A1','WO-A2','WO-B1','WO-B2']) w, generate_series(1, 2) s, generate_series(1, 2) sec;
INSERT INTO BucketStock (MachineID, ChannelType, PlcBucketNo, MaterialNo, Qty) VALUES
 (1, 1, 1, 'MAT11', 120), (1, 1, 2, 'MAT12', 40), (1, 2, 3, 'MAT21', 50), (1, 2, 4, 'MAT22', 80);
