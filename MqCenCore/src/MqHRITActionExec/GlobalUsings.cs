// MqHRITActionExec.cs reads rows with VNDataRow without importing CyneZo.
global using VNDataRow = CyneZo.VNDataRow;
