/*
 * Builds the web host, sets JSON property names to lower snake case, registers the application
 * services and maps the API routes. Any exception that reaches the exception handler is logged and
 * answered with a generic 500 JSON envelope.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.HttpResults;
using Pelrenor.Server.Api;
using Pelrenor.Server.Application;

var builder = WebApplication.CreateBuilder(args);

builder.Services.ConfigureHttpJsonOptions(options =>
{
    // This applies to minimal API request binding and responses, so a property such as RunId is
    // read and written as run_id.
    options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower;
});
builder.Services.AddPelrenorServerApplication();

var app = builder.Build();

app.UseExceptionHandler(exceptionHandlerApp =>
{
    exceptionHandlerApp.Run(async context =>
    {
        var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
        // The feature can be absent; logging is then skipped, but the 500 response is still
        // written.
        if (exception is not null)
        {
            app.Logger.LogError(exception, "Unhandled exception while processing request");
        }

        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = "application/json";
        var envelope = new
        {
            error = new
            {
                code = "TW_INTERNAL_ERROR",
                message = "An unexpected error occurred."
            }
        };
        // The exception's message is logged but never sent, so clients see only this fixed code
        // and text.
        await context.Response.WriteAsJsonAsync(envelope);
    });
});

app.MapPelrenorServerApi();

app.Run();
