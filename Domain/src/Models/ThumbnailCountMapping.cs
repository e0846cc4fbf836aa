/*
 * Pairs a maximum duration in seconds with a thumbnail count.
 */
namespace Domain.Models;

public record ThumbnailCountMapping(double MaxDurationSeconds, int Count);
