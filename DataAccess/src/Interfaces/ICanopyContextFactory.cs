/*
 * Contract for building a CanopyContext from DataAccessSettings, implemented by
 * CanopyContextFactory.
 */
using DataAccess.Context;
using Domain.Models;

namespace DataAccess.Interfaces;

public interface ICanopyContextFactory
{
    CanopyContext Create(DataAccessSettings dataAccessSettings);
}
