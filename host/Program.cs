/*
 * Builds the host through its module, then serves requests until shutdown.
 */
using Jalrinix.WorkOrder;

var app = await WorkOrderHttpApiHostModule.BuildAsync(args);
await app.RunAsync();
